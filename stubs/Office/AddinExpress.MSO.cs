// Stand-in for Add-in Express: the add-in module's base, its registration and the calls Office makes on it.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AddinExpress.MSO
{
  public delegate void ADXEvents_EventHandler(object sender, EventArgs e);

  public enum ADXOfficeHostApp
  {
    ohaOutlook
  }

  public abstract class ADXAddinModule : Component
  {
    private const string sAddinsKey = @"Software\Microsoft\Office\Outlook\Addins\";

    public string AddinName { get; set; }
    public string Description { get; set; }
    public ADXOfficeHostApp SupportedApps { get; set; }
    public object HostApplication { get; private set; }
    public static ADXAddinModule CurrentInstance { get; private set; }

    public event ADXEvents_EventHandler AddinStartupComplete;
    public event ADXEvents_EventHandler AddinBeginShutdown;

    public abstract IContainer GetContainer();

    public virtual void UninstallControls()
    {
    }

    /// <summary>
    /// This stub writes only the Outlook add-in key and ignores SupportedApps, while Add-in Express
    /// registers the module for each host application it supports.
    /// </summary>
    public static void ADXRegister(Type t)
    {
      using (ADXAddinModule module = (ADXAddinModule)Activator.CreateInstance(t))
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(sAddinsKey + Marshal.GenerateProgIdForType(t)))
      {
        key.SetValue("FriendlyName", module.AddinName);
        key.SetValue("Description", module.Description);
        key.SetValue("LoadBehavior", 3);
      }
    }

    public static void ADXUnregister(Type t)
    {
      using (ADXAddinModule module = (ADXAddinModule)Activator.CreateInstance(t))
      {
        module.UninstallControls();
      }
      Registry.CurrentUser.DeleteSubKey(sAddinsKey + Marshal.GenerateProgIdForType(t), false);
    }

    public void OnConnection(object application)
    {
      HostApplication = application;
      CurrentInstance = this;
    }

    public void OnStartupComplete()
    {
      AddinStartupComplete?.Invoke(this, EventArgs.Empty);
    }

    public void OnBeginShutdown()
    {
      AddinBeginShutdown?.Invoke(this, EventArgs.Empty);
    }
  }
}

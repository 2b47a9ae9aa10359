// Stand-in for Outlook: registers the add-in, or loads it and delivers a MAILBOX file to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using NameFromContact;
using Outlook = Microsoft.Office.Interop.Outlook;

static class Program
{
  private const string sPropTag = "http://schemas.microsoft.com/mapi/proptag/";

  static int Main(string[] args)
  {
    if (args[0] == "register")
      AddinModule.AddinRegister(typeof(AddinModule));
    else if (args[0] == "unregister")
      AddinModule.AddinUnregister(typeof(AddinModule));
    else
      return Run(args[0]);
    return 0;
  }

  static int Run(string mailbox)
  {
    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins\NameFromContact.AddinModule"))
    {
      // Only a LoadBehavior of exactly 3 is accepted here, while Outlook also loads add-ins whose
      // value is 9 or 16.
      if (key == null || !Equals(key.GetValue("LoadBehavior"), 3))
      {
        Console.Error.WriteLine("NameFromContact is not registered with Outlook.");
        return 1;
      }
    }
    Outlook._Application app = new Outlook._Application();
    Outlook.NameSpace ns = app.GetNamespace("MAPI");
    List<Outlook.MailItem> mails = new List<Outlook.MailItem>();
    foreach (string line in File.ReadAllLines(mailbox))
    {
      string[] fields = line.Split('\t');
      object item = fields[0] == "contact" ? new Outlook.ContactItem() : (object)new Outlook.MailItem { Sent = true };
      for (int i = 1; i < fields.Length; i++)
      {
        string[] field = fields[i].Split(new[] { '=' }, 2);
        PropertyInfo property = item.GetType().GetProperty(field[0]);
        if (property != null)
          property.SetValue(item, Convert.ChangeType(field[1], property.PropertyType));
        else
          ((Outlook.MailItem)item).PropertyAccessor.SetProperty(sPropTag + field[0], field[1]);
      }
      if (item is Outlook.MailItem)
        mails.Add((Outlook.MailItem)item);
      else
        ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Items.Add(item);
    }
    using (AddinModule module = new AddinModule())
    {
      module.OnConnection(app);
      module.OnStartupComplete();
      foreach (Outlook.MailItem mail in mails)
      {
        ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox).Items.Add(mail);
        Console.WriteLine(mail.Subject + "\t" + Get(mail, "0x0C1A001F") + "\t" + Get(mail, "0x0042001F") + "\tSaved " + mail.Saved);
      }
      module.OnBeginShutdown();
    }
    return 0;
  }

  static object Get(Outlook.MailItem mail, string tag)
  {
    try
    {
      return mail.PropertyAccessor.GetProperty(sPropTag + tag);
    }
    catch
    {
      return "";
    }
  }
}

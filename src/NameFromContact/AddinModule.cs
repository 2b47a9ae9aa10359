/*
 * Watches the default Inbox of the Outlook host and, for each sent mail item added there, rewrites
 * the sender and represented-sender display names with names found in the default Contacts folder.
 * Startup caches the MAPI namespace, the default Contacts and Inbox folders and the Inbox Items
 * collection in fields and subscribes to ItemAdd on that collection. Shutdown unsubscribes and
 * releases those references through NAR. HandleIngoingMessage reads addresses and names through
 * the item's PropertyAccessor, resolves each pair with GetDN, writes the names back, tags the
 * subject and saves. Most Outlook calls sit in empty catches, so a failure leaves the earlier
 * value in place.
 */
using System;
using System.Runtime.InteropServices;
using AddinExpress.MSO;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace NameFromContact
{
  [ProgId("NameFromContact.AddinModule")]
  [Guid("F14D41C6-5CE5-472A-91CB-DE6ABD0AB102")]
  public partial class AddinModule : ADXAddinModule
  {
    private const string sDemoTag = "[NameFromContact DEMO] ";

    private Outlook.NameSpace oNS = null;
    /// <summary>
    /// Read by GetDN; while it is null, GetDN returns the passed display name unchanged.
    /// </summary>
    private Outlook.MAPIFolder ODefaultContactsFolder = null;
    private Outlook.MAPIFolder ODefaultInboxFolder = null;
    /// <summary>
    /// Kept in a field because the ItemAdd subscription is attached to this particular Items
    /// object, and shutdown unsubscribes from the same instance.
    /// </summary>
    private Outlook.Items ODefaultInboxItems = null;

    public AddinModule() : base()
    {
      System.Windows.Forms.Application.EnableVisualStyles();
      InitializeComponent();
    }

    public override System.ComponentModel.IContainer GetContainer()
    {
      // Creates the container on first request and returns that same instance afterwards.
      if (components == null)
        components = new System.ComponentModel.Container();
      return components;
    }
    #region Add-in Express automatic code
    // Required by Add-in Express - do not modify
    // the methods within this region

    [ComRegisterFunction()]
    public static void AddinRegister(Type t)
    {
      ADXAddinModule.ADXRegister(t);
    }

    [ComUnregisterFunction()]
    public static void AddinUnregister(Type t)
    {
      ADXAddinModule.ADXUnregister(t);
    }

    public override void UninstallControls()
    {
      base.UninstallControls();
    }

    public static AddinModule CurrentInstance
    {
      get
      {
        return ADXAddinModule.CurrentInstance as AddinModule;
      }
    }
    #endregion
    public Outlook._Application OutlookApp
    {
      // Null when the host is not Outlook; startup then throws inside its try and no handler is
      // attached.
      get { return base.HostApplication as Outlook._Application; }
    }

    private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
    {
      try
      {
        // If any step here fails, the later fields stay null and ItemAdd is never subscribed, so
        // incoming mail is not processed.
        oNS = OutlookApp.GetNamespace("MAPI");
        ODefaultContactsFolder = oNS.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
        ODefaultInboxFolder = oNS.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
        ODefaultInboxItems = ODefaultInboxFolder.Items;
        ODefaultInboxItems.ItemAdd += new Outlook.ItemsEvents_ItemAddEventHandler(OInboxItems_ItemAdd);
      }
      catch
      {
      }
    }

    private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
    {
      try
      {
        // A new delegate over the same method equals the one added at startup, so this removes it;
        // if startup failed, the null field throws and the catch ignores it.
        ODefaultInboxItems.ItemAdd -= new Outlook.ItemsEvents_ItemAddEventHandler(OInboxItems_ItemAdd);
      }
      catch
      {
      }
      // Released after unsubscribing, the collection before the folder it came from and the
      // namespace last.
      NAR(ODefaultInboxItems);
      NAR(ODefaultInboxFolder);
      NAR(ODefaultContactsFolder);
      NAR(oNS);
    }

    #region Helpers
    /// <summary>
    /// Calls Marshal.ReleaseComObject until the returned count reaches zero, capped at 51 calls so
    /// a count that never falls cannot loop forever; null is ignored and exceptions are swallowed.
    /// </summary>
    private void NAR(object o)
    {
      if (o != null)
      {
        try
        {
          int iObjectRetCnt = 1;
          int iTryCount = 0;
          while (iObjectRetCnt > 0)
          {
            iObjectRetCnt = Marshal.ReleaseComObject(o);
            ++iTryCount;
            if (iTryCount > 50)
              break;
          }
        }
        catch
        {
        }
      }
    }

    #endregion

    #region Outlook global events
    private void OInboxItems_ItemAdd(object Item)
    {
      HandleIngoingMessage(Item);
    }
    #endregion

    private void HandleIngoingMessage(object Item)
    {
      string sAddress = "";
      string sRepresentedAddress = "";
      string sDNA     = "";
      string sDNM;
      string sSenderName = "";
      string sRepresentedName = "";
      // Defaults to SMTP so that if the type cannot be read, the address already read is kept
      // without the second lookup.
      string sSenderAddressType = "SMTP";
      string sRepresentedAddressType = "SMTP";
      Outlook.MailItem OMailItem = null;

      if (Item is Outlook.MailItem)
      {
        try
        {
          OMailItem = Item as Outlook.MailItem;
        }
        catch
        {
        }
      }
      
      if (OMailItem != null)
      {
        // Only mail items with Sent set are changed; other mail items are just released.
        if (OMailItem.Sent)
        {
          Outlook.PropertyAccessor oPA = OMailItem.PropertyAccessor;
          // sender address
          try { sAddress = oPA.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C1F001F").ToString(); } catch { }
          // sender display name
          try { sSenderName = oPA.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C1A001F").ToString(); } catch { }
          // sender address type
          try { sSenderAddressType = oPA.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C1E001F").ToString(); } catch { }
          // For a non-SMTP type the address is replaced by a second property when that can be
          // read; otherwise the first value stays.
          if (sSenderAddressType != "SMTP")
          {
            try { sAddress = oPA.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x5D01001F").ToString(); } catch { }
          }

          // represented sender address
          try { sRepresentedAddress = oPA.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0065001F").ToString(); } catch { }
          // represented sender display name
          try { sRepresentedName = oPA.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0042001F").ToString(); } catch { }

          try { sRepresentedAddressType = oPA.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0064001F").ToString(); } catch { }
          if (sRepresentedAddressType != "SMTP")
          {
            try { sRepresentedAddress = oPA.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x5D02001F").ToString(); } catch { }
          }
          sDNM = GetDN(sRepresentedAddress, sRepresentedName);


          if (string.Compare(sAddress, sRepresentedAddress, true) != 0)
          {
            sDNA = GetDN(sAddress, sSenderName);
          }

          // An empty name takes the other one; when both are set each keeps its own, and when both
          // are empty both stay empty.
          if (!string.IsNullOrEmpty(sDNA) && string.IsNullOrEmpty(sDNM))
          {
            sDNM = sDNA;
          }
          else if (string.IsNullOrEmpty(sDNA) && !string.IsNullOrEmpty(sDNM))
          {
            sDNA = sDNM;
          }
          try
          {
            // A failure in any of these steps skips the rest, including Save.
            oPA.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0042001F", sDNM);
            oPA.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0C1A001F", sDNA);

            // The Contains check stops the tag being added again if the same item is processed
            // twice.
            if (!OMailItem.Subject.Contains(sDemoTag))
            {
              OMailItem.Subject = sDemoTag + OMailItem.Subject;
            }

            OMailItem.Save();
          }
          catch
          {
          }
        }
        NAR(OMailItem);
      }
    }

    /// <summary>
    /// Falls back to sDN whenever no lookup happens; addresses of five characters or fewer after
    /// trimming skip the lookup entirely.
    /// </summary>
    private string GetDN(string sAddress, string sDN)
    {
      string sDN2 = sDN; // outlook set display name as default

      sAddress = sAddress.Trim();
      if (sAddress.Length > 5)
      {
        if (ODefaultContactsFolder != null)
        {
          Outlook.ContactItem olkContact = null;
          string sQuoted = sAddress.Replace("'", "''");
          string sFind = "[Email1Address]='" + sQuoted 
                        + "' OR [Email2Address]='" + sQuoted 
                        + "' OR [Email3Address]='" + sQuoted + "'";
          Outlook.Items olkItems = null;
          try
          {
            olkItems = ODefaultContactsFolder.Items;
          }
          catch
          {
          }
          if (olkItems != null)
          {
            try
            {
              // Find returns the first item matching any of the three address slots; an item that
              // is not a ContactItem casts to null and counts as no match.
              olkContact = (olkItems.Find(sFind) as Outlook.ContactItem);
            }
            catch
            {
            }
            if (olkContact != null)
            {
              try
              {
                // Display names are tried in slot order 1, 2, 3 whichever slot matched; a later
                // slot is used only when the earlier trimmed name is empty.
                sDN2 = olkContact.Email1DisplayName.Trim();
              }
              catch
              {
              }
              if (string.IsNullOrEmpty(sDN2))
              {
                try
                {
                  sDN2 = olkContact.Email2DisplayName.Trim();
                }
                catch
                {
                }
              }
              if (string.IsNullOrEmpty(sDN2))
              {
                try
                {
                  sDN2 = olkContact.Email3DisplayName.Trim();
                }
                catch
                {
                }
              }

              NAR(olkContact);
            }

            NAR(olkItems);
          }

          // in case we dont have contact already and outlook provided only email address. 
          // rare case
          if (string.IsNullOrEmpty(sDN2) && !string.IsNullOrEmpty(sDN))
          {
            // A contact whose display names are all empty would otherwise blank the name, so the
            // message's own name is restored.
            sDN2 = sDN;
          }
        }
      }

      return sDN2;
    }

    #region Component Designer generated code
    /* NOTE: The following procedure is required by Add-in Express
    * It can be modified using Add-in Express Add-in Designer only.
    * Do not modify it using the code editor.
    */
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Required method for Add-in Express - do not modify
    /// the contents of this method with the code editor
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Only the designer container is disposed here; the Outlook references are released in
      // AddinBeginShutdown.
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

  // NOTE: The following procedure is required by Add-in Express for Microsoft Office
  // It can be modified using the Add-in Express Add-in Designer only
  // do not modify its content with the code editor.
    private void InitializeComponent()
    {
      this.AddinName = "NameFromContact (DEMO)";
      this.Description = "The add-in allows you to specify the display name for the sender of incoming mail";
      this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
      this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
      this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);
    }
    #endregion
  }
}

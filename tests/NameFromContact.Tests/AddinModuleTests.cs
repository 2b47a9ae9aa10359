/*
 * Drives the add-in through the in-memory Outlook classes. xUnit builds a fresh instance for each
 * test: its constructor fills Contacts with three contacts and connects and starts the module, and
 * Dispose shuts it down. Deliver builds a mail with subject "Hi" and raw properties, then adds it
 * to the Inbox, which raises ItemAdd. The assertions expect the module's changes to be finished
 * when Add returns, and they read those changes back through Name.
 */
using System;
using Microsoft.Win32;
using NameFromContact;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

public class AddinModuleTests : IDisposable
{
  private const string sPropTag = "http://schemas.microsoft.com/mapi/proptag/";
  private const string SenderName = "0x0C1A001F";
  private const string RepresentedName = "0x0042001F";
  private readonly Outlook._Application app = new Outlook._Application();
  private readonly AddinModule module = new AddinModule();
  private readonly Outlook.Items inbox;

  public AddinModuleTests()
  {
    Outlook.NameSpace ns = app.GetNamespace("MAPI");
    Outlook.Items contacts = ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Items;
    inbox = ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox).Items;
    // Each contact uses a different one of the three address slots. Bob's contact also has a third
    // display name, "Robert", which the theory expects not to be chosen.
    contacts.Add(new Outlook.ContactItem { Email1Address = "ann@example.com", Email1DisplayName = "Ann Smith" });
    contacts.Add(new Outlook.ContactItem { Email2Address = "bob@example.com", Email2DisplayName = "Bob Jones", Email3DisplayName = "Robert" });
    contacts.Add(new Outlook.ContactItem { Email3Address = "o'brien@example.com", Email3DisplayName = "Pat O'Brien" });
    module.OnConnection(app);
    module.OnStartupComplete();
  }

  public void Dispose()
  {
    module.OnBeginShutdown();
    // Some tests have already called OnBeginShutdown, so the module must accept a second call
    // here.
    module.Dispose();
  }

  private Outlook.MailItem Deliver(bool sent, params string[] tagsAndValues)
  {
    // Setting Subject and then the properties leaves Saved false, so Saved can only become true
    // through a Save during Add.
    Outlook.MailItem mail = new Outlook.MailItem { Sent = sent, Subject = "Hi" };
    for (int i = 0; i < tagsAndValues.Length; i += 2)
      mail.PropertyAccessor.SetProperty(sPropTag + tagsAndValues[i], tagsAndValues[i + 1]);
    inbox.Add(mail);
    return mail;
  }

  private static string Name(Outlook.MailItem mail, string tag)
  {
    // In the stub, an unset property throws COMException rather than returning null, so a missing
    // name fails the test here.
    return mail.PropertyAccessor.GetProperty(sPropTag + tag).ToString();
  }

  [Fact]
  public void RegisterWritesTheOutlookAddinKeyAndUnregisterDeletesIt()
  {
    const string key = @"HKEY_CURRENT_USER\Software\Microsoft\Office\Outlook\Addins\NameFromContact.AddinModule";
    AddinModule.AddinRegister(typeof(AddinModule));
    Assert.Equal(3, Registry.GetValue(key, "LoadBehavior", null));
    Assert.Equal("NameFromContact (DEMO)", Registry.GetValue(key, "FriendlyName", null));
    AddinModule.AddinUnregister(typeof(AddinModule));
    // Unregister deletes the whole key, so Registry.GetValue finds no key and returns its null
    // default.
    Assert.Null(Registry.GetValue(key, "LoadBehavior", null));
  }

  [Fact]
  public void MailFromAContactGetsItsNameASubjectTaggedOnceAndIsSaved()
  {
    Outlook.MailItem mail = Deliver(true, "0x0C1F001F", "ann@example.com", SenderName, "ann",
      "0x0065001F", "ann@example.com", RepresentedName, "ann");
    // A second Add of the same item raises ItemAdd again, and the subject check expects the tag to
    // appear only once.
    inbox.Add(mail);
    Assert.Equal("Ann Smith", Name(mail, SenderName));
    Assert.Equal("Ann Smith", Name(mail, RepresentedName));
    Assert.Equal("[NameFromContact DEMO] Hi", mail.Subject);
    Assert.True(mail.Saved);
  }

  [Fact]
  public void MailAfterShutdownOrUnsentIsLeftAlone()
  {
    Outlook.MailItem unsent = Deliver(false, "0x0C1F001F", "ann@example.com", SenderName, "ann");
    module.OnBeginShutdown();
    Outlook.MailItem late = Deliver(true, "0x0C1F001F", "ann@example.com", SenderName, "ann");
    foreach (Outlook.MailItem mail in new[] { unsent, late })
    {
      Assert.Equal("ann", Name(mail, SenderName));
      Assert.Equal("Hi", mail.Subject);
      // Saved stays false because Deliver's own edits cleared it and nothing saved the item.
      Assert.False(mail.Saved);
    }
  }

  [Theory]
  [InlineData("bob@example.com", "Bob Jones")]
  [InlineData("o'brien@example.com", "Pat O'Brien")]
  [InlineData("who@example.net", "x")]
  public void DisplayNameFallsBackToEmail2Email3OrOutlooksAndFillsTheOtherSide(string address, string name)
  {
    Outlook.MailItem mail = Deliver(true, "0x0C1F001F", address, SenderName, "x");
    Assert.Equal(name, Name(mail, SenderName));
    Assert.Equal(name, Name(mail, RepresentedName));
  }

  [Fact]
  public void NonSmtpSendersAreLookedUpBySmtpAddressEachInItsOwnContact()
  {
    // Each side carries "EX" and a non-SMTP address, with an SMTP address under another tag. Ann
    // and Bob come out only if each side is looked up by its own SMTP address.
    Outlook.MailItem mail = Deliver(true, "0x0C1E001F", "EX", "0x0C1F001F", "/o=ex/cn=ann", "0x5D01001F", "ann@example.com",
      "0x0064001F", "EX", "0x0065001F", "/o=ex/cn=bob", "0x5D02001F", "bob@example.com");
    Assert.Equal("Ann Smith", Name(mail, SenderName));
    Assert.Equal("Bob Jones", Name(mail, RepresentedName));
  }
}

// Stand-in for the Outlook interop assembly: Outlook's object model as in-memory classes.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
  public enum OlDefaultFolders
  {
    olFolderInbox = 6,
    olFolderContacts = 10
  }

  public delegate void ItemsEvents_ItemAddEventHandler(object Item);

  public class _Application
  {
    private readonly NameSpace oNS = new NameSpace();

    /// <summary>
    /// The Type argument is ignored here, while Outlook accepts only "MAPI".
    /// </summary>
    public NameSpace GetNamespace(string Type)
    {
      return oNS;
    }
  }

  public class NameSpace
  {
    private readonly Dictionary<OlDefaultFolders, MAPIFolder> folders = new Dictionary<OlDefaultFolders, MAPIFolder>();

    public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
    {
      if (!folders.ContainsKey(FolderType))
        folders[FolderType] = new MAPIFolder();
      return folders[FolderType];
    }
  }

  public class MAPIFolder
  {
    public readonly Items Items = new Items();
  }

  public class Items
  {
    private readonly List<object> items = new List<object>();

    public event ItemsEvents_ItemAddEventHandler ItemAdd;

    // Mail delivery: puts an item in the folder.
    public void Add(object Item)
    {
      items.Add(Item);
      ItemAdd?.Invoke(Item);
    }

    // Filter: "[Property]='value' OR ...", a quote in a value doubled.
    public object Find(string Filter)
    {
      // Only equality conditions are read, and one matching condition returns the item, so AND
      // acts like OR here, unlike Outlook. Other operators are dropped.
      MatchCollection conditions = Regex.Matches(Filter, @"\[(\w+)\]\s*=\s*'((?:[^']|'')*)'");
      foreach (object item in items)
      {
        foreach (Match condition in conditions)
        {
          PropertyInfo property = item.GetType().GetProperty(condition.Groups[1].Value);
          if (property != null && string.Equals(property.GetValue(item, null) as string,
              condition.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase))
            return item;
        }
      }
      return null;
    }
  }

  public class MailItem
  {
    private string subject = "";

    public MailItem()
    {
      PropertyAccessor = new PropertyAccessor(this);
    }

    public bool Sent { get; set; }
    public bool Saved { get; internal set; }
    public PropertyAccessor PropertyAccessor { get; private set; }

    public string Subject
    {
      get { return subject; }
      set { subject = value; Saved = false; }
    }

    public void Save()
    {
      Saved = true;
    }
  }

  public class PropertyAccessor
  {
    private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
    private readonly MailItem item;

    internal PropertyAccessor(MailItem item)
    {
      this.item = item;
    }

    public object GetProperty(string SchemaName)
    {
      if (!properties.ContainsKey(SchemaName))
        throw new COMException("Property not found: " + SchemaName);
      return properties[SchemaName];
    }

    public void SetProperty(string SchemaName, object Value)
    {
      properties[SchemaName] = Value;
      item.Saved = false;
    }
  }

  public class ContactItem
  {
    public string Email1Address { get; set; } = "";
    public string Email2Address { get; set; } = "";
    public string Email3Address { get; set; } = "";
    public string Email1DisplayName { get; set; } = "";
    public string Email2DisplayName { get; set; } = "";
    public string Email3DisplayName { get; set; } = "";
  }
}

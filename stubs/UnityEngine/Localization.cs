// Stand-in for Unity Localization (UnityEngine.Localization): a string reference into a table. With no string tables
// loaded, the text of an entry is its key.
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public enum Type { Empty, Guid, Name }
        public string TableCollectionName;
        public Type ReferenceType => string.IsNullOrEmpty(TableCollectionName) ? Type.Empty : Type.Name;
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
    }
    public struct TableEntryReference
    {
        public string Key;
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
    }
}

namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        public LocalizedString() { }
        public LocalizedString(TableReference table, TableEntryReference entry) { TableReference = table; TableEntryReference = entry; }
        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
        public string GetLocalizedString() => TableEntryReference.Key ?? "";
    }
}

// Stand-in for the host program's platform API: the database, as one in-memory store that is
// loaded from and saved to a data file a person can write by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Common
{
    /// <summary>What the store knows of an entity type: its table, key, columns and child lists.</summary>
    public sealed class EntityMeta
    {
        static readonly Dictionary<Type, EntityMeta> _cache = new Dictionary<Type, EntityMeta>();

        public Type Type { get; private set; }
        public string Table { get; private set; }
        public List<PropertyInfo> Keys { get; private set; }
        public Dictionary<string, PropertyInfo> Columns { get; private set; }
        public List<(PropertyInfo List, ChildAttribute Link)> Children { get; private set; }

        public static EntityMeta Of(Type type)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(type, out EntityMeta meta)) return meta;
                var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                meta = new EntityMeta
                {
                    Type = type,
                    Table = EntitiesFactory.GetEntityName(type),
                    Columns = props.Where(p => p.CanWrite && p.GetIndexParameters().Length == 0 && IsScalar(p.PropertyType) && p.Name != "_State")
                        .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First()),
                    Children = props.Where(p => p.GetCustomAttribute<ChildAttribute>() != null)
                        .Select(p => (p, p.GetCustomAttribute<ChildAttribute>())).ToList(),
                };
                // The most derived class that names a key decides it (a tree classifier is keyed by DUE).
                for (Type t = type; t != null && meta.Keys == null; t = t.BaseType)
                {
                    var keys = t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Where(p => p.GetCustomAttribute<KeyAttribute>() != null).ToList();
                    if (keys.Count > 0) meta.Keys = keys;
                }
                meta.Keys = meta.Keys ?? new List<PropertyInfo>();
                _cache[type] = meta;
                return meta;
            }
        }

        static bool IsScalar(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(DateTime) || t == typeof(decimal);
        }

        public Type ChildType(PropertyInfo list) => list.PropertyType.GetGenericArguments()[0];
    }

    /// <summary>Tables of rows (column text by name), sequences, file contents, custom storage,
    /// settings and configuration values. Rows are text, so every load gives a new copy.</summary>
    public sealed class Store
    {
        public static Store Current { get; set; } = new Store();

        internal Dictionary<string, List<Dictionary<string, string>>> Tables = new Dictionary<string, List<Dictionary<string, string>>>();
        internal Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        internal Dictionary<string, List<string>> CustomStorage = new Dictionary<string, List<string>>();
        /// <summary>The flags and object id a custom storage key was saved with.</summary>
        internal Dictionary<string, (int Flags, string ObjectId)> CustomStorageOwners = new Dictionary<string, (int, string)>();
        internal long Sequence = 1000;
        public Dictionary<string, string> Config { get; private set; } = new Dictionary<string, string>();
        public Dictionary<string, XElement> Settings { get; private set; } = new Dictionary<string, XElement>();
        public long UserIsn { get; set; }
        public string Directory { get; private set; } = System.IO.Directory.GetCurrentDirectory();

        public long NextIsn() => ++Sequence;

        internal List<Dictionary<string, string>> Table(string name)
        {
            if (!Tables.TryGetValue(name, out var rows)) Tables[name] = rows = new List<Dictionary<string, string>>();
            return rows;
        }

        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return null;
                case DateTime d: return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                case bool b: return b ? "1" : "0";
                case Enum e: return Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static object FromText(string text, Type type)
        {
            if (text == null) return null;
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return text;
            if (text.Length == 0) return null;
            if (t.IsEnum) return Enum.ToObject(t, long.Parse(text, CultureInfo.InvariantCulture));
            if (t == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        internal static string KeyText(IEnumerable<object> keys) => string.Join("|", keys.Select(ToText));

        static string KeyOf(EntityMeta meta, Dictionary<string, string> row) =>
            string.Join("|", meta.Keys.Select(k => row.TryGetValue(k.Name, out string v) ? v : null));

        internal Dictionary<string, string> FindRow(EntityMeta meta, object[] keys)
        {
            string key = KeyText(keys);
            return Table(meta.Table).FirstOrDefault(r => KeyOf(meta, r) == key);
        }

        /// <summary>Builds the entity of a row, with its child lists, as an unchanged copy.</summary>
        internal EntityBase Materialize(EntityMeta meta, Dictionary<string, string> row)
        {
            var entity = (EntityBase)Activator.CreateInstance(meta.Type, true);
            entity.Loading = true;
            foreach (var cell in row)
                entity.Values[cell.Key] = meta.Columns.TryGetValue(cell.Key, out PropertyInfo p) ? FromText(cell.Value, p.PropertyType) : cell.Value;
            foreach (var (list, link) in meta.Children)
            {
                var childMeta = EntityMeta.Of(meta.ChildType(list));
                string parentValue = ToText(link.ParentColumn == null ? meta.Keys[0].GetValue(entity) : entity[link.ParentColumn]);
                var items = (IList)Activator.CreateInstance(list.PropertyType);
                foreach (var childRow in Table(childMeta.Table).Where(r => r.TryGetValue(link.Column, out string v) && v == parentValue).ToList())
                    items.Add(Materialize(childMeta, childRow));
                list.SetValue(entity, items);
            }
            entity.Loading = false;
            entity._State = EntityStateEnum.Unchanged;
            return entity;
        }

        internal IEnumerable<EntityBase> All(Type type)
        {
            var meta = EntityMeta.Of(type);
            return Table(meta.Table).ToList().Select(r => Materialize(meta, r));
        }

        /// <summary>Writes an entity and its child rows by their states.</summary>
        internal void Write(EntityBase entity)
        {
            var meta = EntityMeta.Of(entity.GetType());
            var rows = Table(meta.Table);
            if (entity._State == EntityStateEnum.Added && meta.Keys.Count == 1 && meta.Keys[0].PropertyType == typeof(long) && (long)meta.Keys[0].GetValue(entity) == 0)
                meta.Keys[0].SetValue(entity, NextIsn());
            var existing = FindRow(meta, meta.Keys.Select(k => k.GetValue(entity)).ToArray());
            switch (entity._State)
            {
                case EntityStateEnum.Deleted:
                    if (existing != null) rows.Remove(existing);
                    entity._State = EntityStateEnum.Unchanged;
                    entity.Dirty.Clear();
                    return;
                case EntityStateEnum.Added:
                case EntityStateEnum.Changed:
                    entity.OnWriting(this);
                    if (entity._State == EntityStateEnum.Added && meta.Columns.TryGetValue("INS_DATE", out PropertyInfo ins) && entity["INS_DATE"] == null)
                        ins.SetValue(entity, DateTime.Now);
                    var row = entity.Values.ToDictionary(v => v.Key, v => ToText(v.Value));
                    if (existing != null) rows[rows.IndexOf(existing)] = row; else rows.Add(row);
                    break;
            }
            entity._State = EntityStateEnum.Unchanged;
            entity.Dirty.Clear();
            foreach (var (list, link) in meta.Children)
            {
                object parentValue = link.ParentColumn == null ? meta.Keys[0].GetValue(entity) : entity[link.ParentColumn];
                foreach (EntityBase child in ((IList)list.GetValue(entity) ?? new List<EntityBase>()).Cast<EntityBase>().ToList())
                {
                    if (child[link.Column] == null || Equals(child[link.Column], 0L)) child.Values[link.Column] = parentValue;
                    Write(child);
                }
            }
        }

        public byte[] GetFile(string table, long isn) => Files.TryGetValue(table + "#" + isn, out byte[] data) ? data : null;
        public void SetFile(string table, long isn, byte[] data) => Files[table + "#" + isn] = data;

        internal void RestoreFrom(Store saved)
        {
            Tables = saved.Tables;
            Files = saved.Files;
            CustomStorage = saved.CustomStorage;
            CustomStorageOwners = saved.CustomStorageOwners;
            Sequence = saved.Sequence;
        }

        public Store Copy() => new Store
        {
            Tables = Tables.ToDictionary(t => t.Key, t => t.Value.Select(r => new Dictionary<string, string>(r)).ToList()),
            Files = new Dictionary<string, byte[]>(Files),
            CustomStorage = CustomStorage.ToDictionary(c => c.Key, c => c.Value.ToList()),
            CustomStorageOwners = new Dictionary<string, (int, string)>(CustomStorageOwners),
            Sequence = Sequence, Config = Config, Settings = Settings, UserIsn = UserIsn, Directory = Directory,
        };

        /// <summary>Reads a data file: &lt;Config Key Value/&gt;, &lt;Setting Name&gt;, &lt;User Isn/&gt;,
        /// &lt;Sequence Value/&gt;, &lt;File Table Isn Path|Base64/&gt;, &lt;Storage Key Value/&gt; and one
        /// element a row, named like its table, with the columns as attributes.</summary>
        public static Store Load(string path)
        {
            var store = new Store { Directory = Path.GetDirectoryName(Path.GetFullPath(path)) };
            foreach (XElement e in XDocument.Load(path).Root.Elements())
            {
                string attribute(string name) => (string)e.Attribute(name);
                switch (e.Name.LocalName)
                {
                    case "Config": store.Config[attribute("Key")] = attribute("Value"); break;
                    case "Setting": store.Settings[attribute("Name")] = e.Elements().First(); break;
                    case "User": store.UserIsn = long.Parse(attribute("Isn")); break;
                    case "Sequence": store.Sequence = long.Parse(attribute("Value")); break;
                    case "Storage":
                        if (!store.CustomStorage.TryGetValue(attribute("Key"), out var values)) store.CustomStorage[attribute("Key")] = values = new List<string>();
                        values.Add(attribute("Value"));
                        if (attribute("ObjectId") != null) store.CustomStorageOwners[attribute("Key")] = (int.Parse(attribute("Flags") ?? "0"), attribute("ObjectId"));
                        break;
                    case "File":
                        store.Files[attribute("Table") + "#" + attribute("Isn")] = attribute("Path") != null
                            ? File.ReadAllBytes(Path.Combine(store.Directory, attribute("Path")))
                            : Convert.FromBase64String(e.Value);
                        break;
                    default:
                        store.Table(e.Name.LocalName).Add(e.Attributes().ToDictionary(x => x.Name.LocalName, x => x.Value));
                        break;
                }
            }
            return store;
        }

        public void Save(string path)
        {
            var root = new XElement("HostData");
            root.Add(Config.Select(c => new XElement("Config", new XAttribute("Key", c.Key), new XAttribute("Value", c.Value ?? ""))));
            root.Add(Settings.Select(s => new XElement("Setting", new XAttribute("Name", s.Key), s.Value)));
            root.Add(new XElement("User", new XAttribute("Isn", UserIsn)));
            root.Add(new XElement("Sequence", new XAttribute("Value", Sequence)));
            foreach (var table in Tables)
                root.Add(table.Value.Select(r => new XElement(table.Key, r.Where(c => c.Value != null).Select(c => new XAttribute(c.Key, c.Value)))));
            foreach (var s in CustomStorage)
                root.Add(s.Value.Select(v => new XElement("Storage", new XAttribute("Key", s.Key), new XAttribute("Value", v),
                    CustomStorageOwners.TryGetValue(s.Key, out var owner) ? new object[] { new XAttribute("Flags", owner.Flags), new XAttribute("ObjectId", owner.ObjectId) } : null)));
            foreach (var f in Files)
            {
                string[] key = f.Key.Split('#');
                root.Add(new XElement("File", new XAttribute("Table", key[0]), new XAttribute("Isn", key[1]), Convert.ToBase64String(f.Value)));
            }
            new XDocument(root).Save(path);
        }
    }
}

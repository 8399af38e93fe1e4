// Stand-in for the host program's platform API: the custom storage of values by key.
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities.Helpers
{
    /// <summary>A key holds a set of values of up to 2000 characters each.</summary>
    public static class CUSTOM_STORAGE_Helper
    {
        public const int MaxValueLength = 2000;

        /// <summary>The values under the key, empty when there are none.</summary>
        public static List<string> Load(string key) =>
            Store.Current.CustomStorage.TryGetValue(key, out var values) ? values.ToList() : new List<string>();

        /// <summary>Replaces the whole set; an empty set deletes the key.</summary>
        public static void Save(string key, IEnumerable<string> values)
        {
            var list = values.ToList();
            if (list.Any(v => v.Length > MaxValueLength))
                throw LogicTrace.Err("Значение длиннее {0} символов: {1}", MaxValueLength, key);
            if (list.Count == 0) Store.Current.CustomStorage.Remove(key);
            else Store.Current.CustomStorage[key] = list;
            if (list.Count == 0) Store.Current.CustomStorageOwners.Remove(key);
        }

        /// <summary>Like <see cref="Save(string, IEnumerable{string})"/>, and records the flags
        /// (128: the values belong to the object) and the id of the object the values belong to.</summary>
        public static void Save(string key, IEnumerable<string> values, int flags, string objectId)
        {
            Save(key, values);
            if (Store.Current.CustomStorage.ContainsKey(key)) Store.Current.CustomStorageOwners[key] = (flags, objectId);
        }

        /// <summary>Values about the folders of a cabinet (the object).</summary>
        public static void Save(string key, IEnumerable<string> values, FolderContentType flags, string objectId) =>
            Save(key, values, (int)flags, objectId);
    }
}

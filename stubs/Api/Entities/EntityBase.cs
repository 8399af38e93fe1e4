// Stand-in for the host program's platform API: entity bases, states and references.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities
{
    public enum EntityStateEnum
    {
        Unchanged = 0, Default = 0,
        Added = 1, NEW = 1,
        Changed = 2, Modified = 2,
        Deleted = 3, Delete = 3,
    }

    /// <summary>Marks a child list: rows of the list type whose column <see cref="Column"/> holds
    /// this row's <see cref="ParentColumn"/> (its key when not given).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ChildAttribute : Attribute
    {
        public ChildAttribute(string column, string parentColumn = null) { Column = column; ParentColumn = parentColumn; }
        public string Column { get; }
        public string ParentColumn { get; }
    }

    /// <summary>A row: column values by name, the state and the columns set since it was loaded.</summary>
    public abstract class EntityBase
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        internal readonly HashSet<string> Dirty = new HashSet<string>();
        internal bool Loading;

        protected EntityBase() { _State = EntityStateEnum.Added; }

        public EntityStateEnum _State { get; set; }

        protected T Get<T>([CallerMemberName] string column = null) =>
            Values.TryGetValue(column, out object value) && value != null ? (T)value : default;

        protected void Set<T>(T value, [CallerMemberName] string column = null)
        {
            if (Values.TryGetValue(column, out object old) && Equals(old, value)) return;
            // A loaded row's absent column is null in the store, so null set on it changes nothing.
            if (old == null && value == null && (Values.ContainsKey(column) || _State != EntityStateEnum.Added)) return;
            Values[column] = value;
            if (Loading) return;
            Dirty.Add(column);
            if (_State == EntityStateEnum.Unchanged) _State = EntityStateEnum.Changed;
        }

        public bool IsDirty(string column) => Dirty.Contains(column);

        /// <summary>Called by the store just before the row is written (added or changed).</summary>
        internal virtual void OnWriting(Store store) { }

        /// <summary>A dynamic column (additional fields).</summary>
        public object this[string column]
        {
            get => Values.TryGetValue(column, out object value) ? value : null;
            set => Set(value, column);
        }

        public void SetVal(string column, object value) => Set(value, column);

        public EntityBaseRef Ref => EntityHelper.RefFromPK(GetType(), EntityMeta.Of(GetType()).Keys.Select(k => k.GetValue(this)).ToArray());
    }

    /// <summary>A reference to a row by its key: the row itself is loaded on demand.</summary>
    public abstract class EntityBaseRef
    {
        protected EntityBaseRef(Type entityType, params object[] keys)
        {
            EntityType = entityType;
            KeyValues = keys;
        }

        public Type EntityType { get; }
        internal object[] KeyValues { get; }

        public List<string> Keys => EntityMeta.Of(EntityType).Keys.Select(k => k.Name).ToList();

        public object this[string key] => KeyValues[Keys.IndexOf(key)];

        public string GetEntityName() => EntitiesFactory.GetEntityName(EntityType);

        public EntityBase Entity => EntityHelper.Load<EntityBase>(this);

        public bool SameAs(EntityBaseRef other) =>
            other != null && other.GetEntityName() == GetEntityName() && Store.KeyText(KeyValues) == Store.KeyText(other.KeyValues);

        public bool SameAs(EntityBase other) => other != null && SameAs(other.Ref);

        public override string ToString() => GetEntityName() + "#" + Store.KeyText(KeyValues);
    }

    public abstract class EntityRef<T> : EntityBaseRef where T : EntityBase
    {
        protected EntityRef(params object[] keys) : base(typeof(T), keys) { }

        public new T Entity => EntityHelper.Load<T>(this);
    }

    /// <summary>A classifier row (flat classifiers are keyed by ISN_LCLASSIF).</summary>
    public abstract class ClassifEntity : EntityBase
    {
        [Key] public long ISN_LCLASSIF { get => Get<long>(); set => Set(value); }
        public string CLASSIF_NAME { get => Get<string>(); set => Set(value); }
        public int DELETED { get => Get<int>(); set => Set(value); }
    }

    /// <summary>A tree classifier row, keyed by DUE: "0.2.5." is a child of "0.2.".</summary>
    public abstract class ClassifTree : ClassifEntity
    {
        [Key] public string DUE { get => Get<string>(); set => Set(value); }
        public long ISN_NODE { get => Get<long>(); set => Set(value); }
        public int IS_NODE { get => Get<int>(); set => Set(value); }

        public static string ParentDue(string due)
        {
            if (string.IsNullOrEmpty(due)) return null;
            int cut = due.TrimEnd('.').LastIndexOf('.');
            return cut < 0 ? null : due.Substring(0, cut + 1);
        }

        public EntityBaseRef ParentRef
        {
            get
            {
                string parent = ParentDue(DUE);
                return parent == null ? null : EntityHelper.RefFromPK(GetType(), parent);
            }
        }
    }
}

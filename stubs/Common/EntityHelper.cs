// Stand-in for the host program's platform API: loading and searching entities.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Common
{
    /// <summary>How a row is loaded; null is the default.</summary>
    public class LoadOptions
    {
        public static readonly LoadOptions Default = new LoadOptions(), ForEdit = new LoadOptions(), Reload = new LoadOptions();
    }

    public enum LoadMode { Load, FieldsList, ForDictionary, EnteredOnly, List, WithSqlCriteria, CriteriaListOnly }

    public class SearchArguments
    {
        public Dictionary<string, object> Criteria { get; } = new Dictionary<string, object>();
        public string OrderBy { get; set; }
        public int RecordsPerPage { get; set; }
        public int StartRowIndex { get; set; }
        public int TotalRecords { get; set; }
        public bool UseBindParams { get; set; }
        public LoadMode LoadMode { get; set; }

        public void AppendCriterion(string key, object value) => Criteria[key] = value;
    }

    public class Query<T> where T : EntityBase
    {
        public Query() { }
        public Query(LoadMode mode) { SA.LoadMode = mode; }

        public SearchArguments SA { get; } = new SearchArguments();

        public void SetCriterion<TProp>(Expression<Func<T, TProp>> column, object value) => SA.Criteria[Path(column.Body)] = value;

        public void TextCriterion<TProp>(Expression<Func<T, TProp>> column, string value, bool exact = false) => SA.Criteria[Path(column.Body)] = value;

        public List<T> Search() => EntityHelper.Search<T>(SA);

        /// <summary>rc => rc.REF_CORRESP_List[0].CORRESP_NUM gives "REF_CORRESP.CORRESP_NUM".</summary>
        static string Path(Expression e)
        {
            switch (e)
            {
                case MemberExpression m when m.Expression is ParameterExpression: return m.Member.Name;
                case MemberExpression m: return Path(m.Expression) + "." + m.Member.Name;
                case MethodCallExpression c when c.Method.Name == "get_Item": return Path(c.Object);
                case BinaryExpression b when b.NodeType == ExpressionType.ArrayIndex: return Path(b.Left);
                case UnaryExpression u: return Path(u.Operand);
                default: throw new NotSupportedException("criterion " + e);
            }
        }
    }

    public static class EntitiesFactory
    {
        public static string GetEntityName(Type type) => type.Name.EndsWith("_Entity") ? type.Name.Substring(0, type.Name.Length - 7) : type.Name;
        public static string GetEntityName(EntityBase entity) => GetEntityName(entity.GetType());
    }

    public static class EntityUpdateHelper
    {
        public static T CreateEmpty<T>() where T : EntityBase, new() => new T { _State = EntityStateEnum.Added };

        public static int GetOrdernum<T>(IEnumerable<T> list, Func<T, int> ordernum) => list.Select(ordernum).DefaultIfEmpty(0).Max() + 1;
    }

    public static class EntityHelper
    {
        static Type EntityTypeOf(Type refType)
        {
            for (Type t = refType; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(EntityRef<>)) return t.GetGenericArguments()[0];
            throw new ArgumentException(refType.Name);
        }

        /// <summary>The typed reference of a row: X_Entity's reference is X_Ref.</summary>
        public static EntityBaseRef RefFromPK(Type entityType, params object[] keys)
        {
            Type refType = entityType.Assembly.GetType(entityType.FullName.Substring(0, entityType.FullName.Length - 7) + "_Ref")
                ?? throw new ArgumentException("no reference type for " + entityType.Name);
            var keyTypes = EntityMeta.Of(entityType).Keys.Select(k => k.PropertyType).ToArray();
            var args = keys.Select((k, i) => Store.FromText(Store.ToText(k), keyTypes[i])).ToArray();
            return (EntityBaseRef)Activator.CreateInstance(refType, args);
        }

        public static T Load<T>(EntityBaseRef reference, LoadOptions options = null) where T : EntityBase
        {
            if (reference == null) return null;
            var meta = EntityMeta.Of(reference.EntityType);
            var row = Store.Current.FindRow(meta, reference.KeyValues);
            return row == null ? null : (T)Store.Current.Materialize(meta, row);
        }

        public static T Load<T>(EntityRef<T> reference, LoadOptions options = null) where T : EntityBase => Load<T>((EntityBaseRef)reference, options);

        public static IEnumerable<T> Load<T>(IEnumerable<EntityBaseRef> references, LoadOptions options) where T : EntityBase =>
            references.Select(r => Load<T>(r, options)).ToList();

        public static T LoadForEdit<T>(EntityBaseRef reference) where T : EntityBase => Load<T>(reference, LoadOptions.ForEdit);

        public static T LoadForEdit<T>(EntityRef<T> reference) where T : EntityBase => Load<T>((EntityBaseRef)reference, LoadOptions.ForEdit);

        public static T Reload<T>(this T entity, LoadOptions options) where T : EntityBase => Load<T>(entity.Ref, options);

        public static List<T> Search<T>(Query<T> query) where T : EntityBase => Search<T>(query.SA);

        public static List<TRef> SearchRef<TRef>(SearchArguments args) where TRef : EntityBaseRef =>
            Find(EntityTypeOf(typeof(TRef)), args).Select(e => (TRef)e.Ref).ToList();

        public static List<T> Search<T>(SearchArguments args) where T : EntityBase => Find(typeof(T), args).Cast<T>().ToList();

        static List<EntityBase> Find(Type type, SearchArguments args)
        {
            IEnumerable<EntityBase> rows = Store.Current.All(type).Where(e => args.Criteria.All(c => Matches(e, c.Key, c.Value))).ToList();
            foreach (string order in (args.OrderBy ?? "").Split(',').Where(o => o.Trim().Length > 0).Reverse())
            {
                string[] parts = order.Trim().Split(' ');
                string column = parts[0].Substring(parts[0].LastIndexOf('.') + 1);
                if (column == "WDUE") column = "DUE";
                Func<EntityBase, object> key = e => e[column];
                rows = parts.Length > 1 && parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase)
                    ? rows.OrderByDescending(key, Comparer<object>.Default) : rows.OrderBy(key, Comparer<object>.Default);
            }
            var list = rows.ToList();
            args.TotalRecords = list.Count;
            if (args.RecordsPerPage > 0) list = list.Skip(args.StartRowIndex).Take(args.RecordsPerPage).ToList();
            return list;
        }

        /// <summary>The values a dotted path reaches: X means the column, the X_List children or the
        /// X_Ref row; a first step that names the row's own table is skipped.</summary>
        static IEnumerable<object> Values(object item, string[] path, int at)
        {
            if (item == null) yield break;
            if (at == path.Length) { yield return item; yield break; }
            var entity = item as EntityBase;
            string step = path[at];
            if (entity != null && at == 0 && path.Length > 1 && EntitiesFactory.GetEntityName(entity) == step)
            {
                foreach (var v in Values(item, path, 1)) yield return v;
                yield break;
            }
            PropertyInfo p = item.GetType().GetProperty(step) ?? item.GetType().GetProperty(step + "_List") ?? item.GetType().GetProperty(step + "_Ref");
            object value = p != null ? p.GetValue(item) : entity?[step];
            if (value is EntityBaseRef r) value = EntityHelper.Load<EntityBase>(r);
            if (value is System.Collections.IEnumerable list && !(value is string))
            {
                foreach (object child in list)
                    foreach (var v in Values(child, path, at + 1)) yield return v;
                yield break;
            }
            if (at + 1 == path.Length) yield return value;
            else foreach (var v in Values(value, path, at + 1)) yield return v;
        }

        /// <summary>"a|b" gives alternatives, "%" is a wildcard, "isnull" an empty column and
        /// "dd/MM/yyyy" a day; text compares without case.</summary>
        static bool Matches(EntityBase entity, string key, object criterion)
        {
            var values = Values(entity, key.Split('.'), 0).ToList();
            if (values.Count == 0) values.Add(null);
            var alternatives = criterion is string s ? s.Split('|') : new[] { Store.ToText(criterion) };
            return values.Any(v => alternatives.Any(a => MatchOne(v, a)));
        }

        static bool MatchOne(object value, string criterion)
        {
            if (criterion == null || criterion.Equals("isnull", StringComparison.OrdinalIgnoreCase)) return value == null || value as string == "";
            if (value == null) return false;
            if (value is DateTime d && DateTime.TryParseExact(criterion, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
                return d.Date == day;
            string text = Store.ToText(value);
            if (criterion.Contains('%'))
                return Regex.IsMatch(text, "^" + string.Join(".*", criterion.Split('%').Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return string.Equals(text, criterion, StringComparison.OrdinalIgnoreCase);
        }
    }
}

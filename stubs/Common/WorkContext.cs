// Stand-in for the host program's platform API: the request context, its database head and the
// user and system contexts.
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Common
{
    public class CmdArguments : Dictionary<string, object> { }

    public interface IHead
    {
        bool InDbTran { get; }
        void BeginDbTran();
        void Commit();
        void Rollback();
        void GetDBLock(string name);
        void Execute(string command, CmdArguments args);
        object FetchScalar(string command, params object[] args);
    }

    /// <summary>Transactions nest by count; a rollback puts back the store as it was at the
    /// outermost begin: rows, files and custom storage.</summary>
    public class Head : IHead
    {
        int _depth;
        Store _saved;

        public bool InDbTran => _depth > 0;

        public void BeginDbTran()
        {
            if (_depth++ == 0) _saved = Store.Current.Copy();
        }

        public void Commit()
        {
            if (_depth > 0 && --_depth == 0) _saved = null;
        }

        public void Rollback()
        {
            if (_depth == 0) return;
            Store.Current.RestoreFrom(_saved);
            _saved = null;
            _depth = 0;
        }

        public void GetDBLock(string name) { }

        public void Execute(string command, CmdArguments args)
        {
            if (command == "WRITE_PROT")
                AppTrace.Info("protocol: {0}", string.Join(", ", args.Select(a => a.Key + "=" + a.Value)));
            else
                throw new NotSupportedException("host command " + command);
        }

        public object FetchScalar(string command, params object[] args)
        {
            if (command == "GET_EDS_DATA") return Store.Current.GetFile("REF_FILE_EDS", Convert.ToInt64(args[0]));
            throw new NotSupportedException("host command " + command);
        }
    }

    public class WorkContext
    {
        readonly Dictionary<string, object> _params = new Dictionary<string, object>();

        public static WorkContext Current { get; set; } = new WorkContext();

        public IHead Head { get; } = new Head();

        public object UserID => Store.Current.UserIsn;

        public T GetParam<T>(string key) => _params.TryGetValue(key, out object value) ? (T)value : default;

        public void SetParam(string key, object value) => _params[key] = value;
    }
}

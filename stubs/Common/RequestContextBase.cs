// Stand-in for the host program's platform API: the context of one request from the UI.
using System;
using System.Collections.Generic;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Common
{
    /// <summary>One request: its session id, unit of work, parameters and user, who stays the same
    /// object for the whole request.</summary>
    public class RequestContextBase
    {
        readonly Dictionary<string, object> _params = new Dictionary<string, object>();
        USER_CL_Entity _user;

        public string ISL_SID { get; set; } = Guid.NewGuid().ToString("N");

        public Changes Changes { get; } = new Changes();

        public bool VerifyRights { get; set; } = true;

        public T GetParam<T>(string key) => _params.TryGetValue(key, out object value) ? (T)value : default;

        public void SetParam(string key, object value) => _params[key] = value;

        public USER_CL_Entity User() => _user ?? (_user = UserContext.Current.USER_CL);

        public DOC_RCSaveContext ViewContext() => DOC_RCSaveContext.Current;
    }
}

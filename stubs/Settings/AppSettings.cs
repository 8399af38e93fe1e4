// Stand-in for the host program's platform API: settings and the service provider.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Common;

namespace Briraria.Platform.Settings.Abstractions
{
    public interface IAppSettings
    {
        T Get<T>(string name);
    }

    /// <summary>A setting named in the data file's &lt;Setting Name="..."&gt;, read as T.</summary>
    public class AppSettings : IAppSettings
    {
        public T Get<T>(string name)
        {
            if (!Store.Current.Settings.TryGetValue(name, out var element)) return default;
            using (var reader = element.CreateReader())
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    /// <summary>The share a module keeps its files on, and its folder there.</summary>
    public class UseSmb
    {
        public string InstanceId { get; set; }
        public string Directory { get; set; }
    }
}

namespace Briraria.Delo.Abstractions.Cfg
{
    /// <summary>A file share: its path on Windows, its mount name elsewhere.</summary>
    public class SmbCfg
    {
        public string StoragePath { get; set; }
        public string MountName { get; set; }
    }
}

namespace Briraria.Delo.Abstractions.DI
{
    public static class StaticServiceProvider
    {
        static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>
        {
            { typeof(Briraria.Platform.Settings.Abstractions.IAppSettings), new Briraria.Platform.Settings.Abstractions.AppSettings() },
        };

        public static T GetService<T>() => _services.TryGetValue(typeof(T), out object service) ? (T)service : default;

        public static void Register<T>(T service) => _services[typeof(T)] = service;
    }
}

namespace Briraria.Delo.App
{
    public static class HttpDI
    {
        /// <summary>(section, key, default) to the data file's &lt;Config Key Value/&gt;; a relative
        /// path in BaseVarDirPath is taken from the data file's folder.</summary>
        public static Func<string, string, string, string> GetConfigValue = (section, key, fallback) =>
        {
            if (!Store.Current.Config.TryGetValue(key, out string value)) return fallback;
            return key.EndsWith("DirPath") ? System.IO.Path.Combine(Store.Current.Directory, value) : value;
        };
    }
}

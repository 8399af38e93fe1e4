/*
 * Builds the physical path of the folder where SEV keeps files, from the Default SevCfg and the
 * SMB settings instance it names. On Windows the path is the SMB storage path plus the configured
 * directory. Elsewhere it is the configured base var directory, the mount name and that directory,
 * or null when the base directory is not set.
 */
using System;
using System.IO;
using Briraria.Delo.Abstractions.Cfg;
using Briraria.Delo.App;
using Briraria.Delo.Abstractions.DI;
using Briraria.Delo.Settings.Sev;
using Briraria.Platform.Settings.Abstractions;

namespace Briraria.Delo.Sev.Service
{
    /// <summary>
    /// Функциональные возможности обращения к конфигурационному файлу
    /// </summary>
    public static class SevConfigHelper
    {
        /// <summary>
        /// Получить физический путь к каталогу хранения файлов на ВСОД
        /// </summary>
        public static string GetDirectory()
        {
            string directory = null;

            var appSettings = StaticServiceProvider.GetService<IAppSettings>();
            SevCfg sevCfg = appSettings.Get<SevCfg>("Default");
            SmbCfg smbCfg = appSettings.Get<SmbCfg>(sevCfg.UseSmb.InstanceId);

            if (OperatingSystem.IsWindows())
            {
                directory = Path.Combine(smbCfg.StoragePath, sevCfg.UseSmb.Directory);
            }
            else
            {
                var baseVarDir = HttpDI.GetConfigValue.Invoke(null, "Briraria:BaseVarDirPath", null);
                if (!string.IsNullOrEmpty(baseVarDir))
                    directory = Path.Combine(baseVarDir, smbCfg.MountName, sevCfg.UseSmb.Directory);
            }

            return directory;
        }
    }
}

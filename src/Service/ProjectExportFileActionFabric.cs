/*
 * Produces the callback that writes one exported item into the directory given at construction.
 * The callback either streams a stored file into a new file or writes bytes fetched by the
 * GET_EDS_DATA scalar call, depending on the flag.
 */
using System;
using System.IO;
using Briraria.Delo.Common;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Sev.Service
{
    internal class ProjectExportFileActionFabric
    {
        private string _directory;

        public ProjectExportFileActionFabric(string directory)
        {
            _directory = directory;
        }

        public Action<string, long, bool> Create()
        {
            return DefaultFileExportAction;
        }

        private void DefaultFileExportAction(string filename, long isnFile, bool isFile)
        {
            var fileName = Path.Combine(_directory, filename);
            if (isFile)
            {
                // FileMode.CreateNew throws if the target file already exists, so an earlier
                // export with the same name is never overwritten.
                using (var fileStream = File.Open(fileName, FileMode.CreateNew))
                {
                    RefFileHelper.OpenFile(new REF_FILE_Ref(isnFile), fileStream);
                }
            }
            else
            {
                var edsData = WorkContext.Current.Head.FetchScalar("GET_EDS_DATA", isnFile);
                // The cast throws if the fetched value is not a byte array.
                File.WriteAllBytes(fileName, (byte[]) edsData);
            }
        }
    }
}

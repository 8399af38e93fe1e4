/*
 * Picks the routine that writes one exported file into a directory. Create returns the secure
 * routine when the claim checks IOD and the target is not IOD, and the default routine otherwise.
 * The default writes REF_FILE content, or signature bytes from GET_EDS_DATA when isFile is false.
 * The secure routine copies a confidential file from its prepared claim path, then cleans up the
 * source.
 */
using System;
using System.IO;
using System.Linq;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD.Claim;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Sev.Service
{
	internal class DocumentExportFileActionFabric
	{
		private string _directory;
		private Claim _claim;

		public DocumentExportFileActionFabric(string directory, Claim claim)
		{
			_directory = directory;
			_claim = claim;
		}

		public Action<string, long, bool> Create()
		{
			//Если экспорт производится не в СВКО, то конфиденциальные файлы экспортируются с маркером конфиденциальности
			if (_claim.CheckIOD && !_claim.IsIOD)
				return SecureFileExportAction;
			else
				return DefaultFileExportAction;
		}

		private void DefaultFileExportAction(string filename, long isnFile, bool isFile)
		{
			var file = Path.Combine(_directory, filename);
			if (isFile)
			{
				// FileMode.CreateNew throws if the target file already exists.
				using (var stream = System.IO.File.Open(file, FileMode.CreateNew))
				{
					RefFileHelper.OpenFile(new REF_FILE_Ref(isnFile), stream);
				}
			}
			else
			{
				var result = WorkContext.Current.Head.FetchScalar("GET_EDS_DATA", isnFile);
				System.IO.File.WriteAllBytes(file, (byte[]) result);
			}
		}

		private void SecureFileExportAction(string filename, long isnFile, bool isFile)
		{
			var file = Path.Combine(_directory, filename);
			if (isFile)
			{
				var claimFile = _claim.RefFileList.FirstOrDefault(f => f.ISN_REF_FILE == isnFile);
				// Files that are not listed, not confidential, or have no path fall back to the
				// default routine.
				if (claimFile == null || !claimFile.Confidential || string.IsNullOrWhiteSpace(claimFile.Path))
				{
					DefaultFileExportAction(filename, isnFile, isFile);
					return;
				}

				using (var dest = File.Open(file, FileMode.CreateNew))
				using (var source = File.Open(claimFile.Path, FileMode.Open))
				{
					source.CopyTo(dest);
				}

				// The source is deleted only when no *.claim files remain in its folder, and the
				// folder is deleted once it is empty.
				var directory = Path.GetDirectoryName(claimFile.Path);
				var hasClaimFiles = Directory.EnumerateFiles(directory, "*.claim").Any();
				if (!hasClaimFiles)
				{
					File.Delete(claimFile.Path);
					if (Directory.GetFiles(directory).Length == 0)
					{
						Directory.Delete(directory);
					}
				}
			}
			else
				DefaultFileExportAction(filename, isnFile, isFile);
		}
	}
}

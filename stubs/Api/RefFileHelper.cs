// Stand-in for the host program's platform API: the contents of files and signatures.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo96.Api
{
    /// <summary>The bytes of a REF_FILE row are kept by the store under ("REF_FILE", ISN_REF_FILE),
    /// those of a signature under ("REF_FILE_EDS", ISN_REF_FILE_EDS); they are saved in the data
    /// file and undone by a rollback like the rows. A row without a key gets one when its
    /// contents are set. FILESIZE is the size in bytes.</summary>
    public static class RefFileHelper
    {
        /// <summary>The main file of a card or project, found by its description.</summary>
        public static readonly Regex MAIN_FILE_PDF = new Regex(@"\.pdf$", RegexOptions.IgnoreCase);
        public static readonly Regex MAIN_FILE_DOCX = new Regex(@"\.docx$", RegexOptions.IgnoreCase);
        public static readonly Regex MAIN_FILE_PDF_CB = new Regex(@"\.pdf$", RegexOptions.IgnoreCase);
        public static readonly Regex MAIN_FILE_DOCX_CB = new Regex(@"\.docx$", RegexOptions.IgnoreCase);

        const string FileTable = "REF_FILE";
        const string EdsTable = "REF_FILE_EDS";

        public static int CalculateRefFileSize(long bytes) => (int)Math.Min(bytes, int.MaxValue);

        public static void SetContents(REF_FILE_Entity dbRef, Stream stream) => Store(dbRef, ReadAll(stream));

        public static void SetContents(REF_FILE_Entity dbRef, string path) => Store(dbRef, File.ReadAllBytes(path));

        public static void SetContents(REF_FILE_Entity dbRef, REF_FILE_Entity source) => Store(dbRef, Contents(source));

        public static void SetContents(REF_FILE_EDS_Entity dbRef, Stream stream) => Store(dbRef, ReadAll(stream));

        public static void SetContents(REF_FILE_EDS_Entity dbRef, string path) => Store(dbRef, File.ReadAllBytes(path));

        public static void SetContents(REF_FILE_EDS_Entity dbRef, REF_FILE_EDS_Entity source) =>
            Store(dbRef, Delo.Common.Store.Current.GetFile(EdsTable, source.ISN_REF_FILE_EDS)
                ?? throw new InvalidOperationException("no contents for REF_FILE_EDS " + source.ISN_REF_FILE_EDS));

        public static void GetContents(REF_FILE_Entity dbRef, Stream stream)
        {
            byte[] data = Contents(dbRef);
            stream.Write(data, 0, data.Length);
        }

        public static void GetContents(REF_FILE_Entity dbRef, string path) => File.WriteAllBytes(path, Contents(dbRef));

        /// <summary>Writes the stored bytes of the file into the stream.</summary>
        public static void OpenFile(REF_FILE_Ref fileRef, Stream stream)
        {
            byte[] data = Delo.Common.Store.Current.GetFile(FileTable, fileRef.ISN_REF_FILE)
                ?? throw new InvalidOperationException("no contents for REF_FILE " + fileRef.ISN_REF_FILE);
            stream.Write(data, 0, data.Length);
        }

        static byte[] Contents(REF_FILE_Entity file) =>
            Delo.Common.Store.Current.GetFile(FileTable, file.ISN_REF_FILE)
                ?? throw new InvalidOperationException("no contents for REF_FILE " + file.ISN_REF_FILE);

        static byte[] ReadAll(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        static void Store(REF_FILE_Entity file, byte[] data)
        {
            if (file.ISN_REF_FILE == 0) file.ISN_REF_FILE = Delo.Common.Store.Current.NextIsn();
            Delo.Common.Store.Current.SetFile(FileTable, file.ISN_REF_FILE, data);
            file.FILESIZE = CalculateRefFileSize(data.Length);
        }

        static void Store(REF_FILE_EDS_Entity eds, byte[] data)
        {
            if (eds.ISN_REF_FILE_EDS == 0) eds.ISN_REF_FILE_EDS = Delo.Common.Store.Current.NextIsn();
            Delo.Common.Store.Current.SetFile(EdsTable, eds.ISN_REF_FILE_EDS, data);
        }
    }
}

// Stand-in for the host program's platform API: the file constraints of a document group.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Briraria.Delo.Common;

namespace Briraria.Delo96.Api.Entities
{
    /// <summary>What files a group's cards may take in one category ("DOC_RC", "RESOLUTION",
    /// "REPLY", "PRJ_RC", "PRJ_VISA_SIGN"): EXTENSIONS (comma-separated, e.g. ".txt,.pdf"),
    /// MAX_SIZE in bytes, MAX_COUNT files. An empty column, or no row, sets no limit.</summary>
    public class DG_FILE_CONSTRAINT_Entity : EntityBase
    {
        [Key] public long ISN_CONSTRAINT { get => Get<long>(); set => Set(value); }
        public string DUE_DOCGROUP { get => Get<string>(); set => Set(value); }
        public string CATEGORY { get => Get<string>(); set => Set(value); }
        public string EXTENSIONS { get => Get<string>(); set => Set(value); }
        public int? MAX_SIZE { get => Get<int?>(); set => Set(value); }
        public int? MAX_COUNT { get => Get<int?>(); set => Set(value); }
    }
}

namespace Briraria.Delo96.Api.Entities.Helpers
{
    /// <summary>A file as the constraints see it: Name is its name or extension, Size in bytes.</summary>
    public class FileItem
    {
        public long Isn { get; set; }
        public string Name { get; set; }
        public bool isNew { get; set; }
        public int? Size { get; set; }
    }

    /// <summary>Checks files against the DG_FILE_CONSTRAINT row of the group and category;
    /// <see cref="SourceList"/> holds the files the card already has.</summary>
    public class DGFileConstraintHelper
    {
        public string Category { get; set; }
        public string DueDocGroup { get; set; }
        public List<FileItem> SourceList { get; set; } = new List<FileItem>();

        DG_FILE_CONSTRAINT_Entity Constraint
        {
            get
            {
                var q = new Query<DG_FILE_CONSTRAINT_Entity>();
                q.SetCriterion(c => c.DUE_DOCGROUP, DueDocGroup);
                q.SetCriterion(c => c.CATEGORY, Category);
                return q.Search().FirstOrDefault();
            }
        }

        public bool CheckFileExt(FileItem item)
        {
            var constraint = Constraint;
            if (string.IsNullOrEmpty(constraint?.EXTENSIONS)) return true;
            string ext = Path.GetExtension(item.Name ?? "");
            return USER_CL_Entity.Items(constraint.EXTENSIONS).Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
        }

        public bool CheckFileSize(FileItem item)
        {
            var constraint = Constraint;
            return constraint?.MAX_SIZE == null || (item.Size ?? 0) <= constraint.MAX_SIZE;
        }

        /// <summary>Adds the file to <see cref="SourceList"/> when its extension, size and the
        /// number of files allow it.</summary>
        public bool AppendItem(FileItem item)
        {
            var constraint = Constraint;
            if (!CheckFileExt(item) || !CheckFileSize(item) || (constraint?.MAX_COUNT != null && SourceList.Count >= constraint.MAX_COUNT)) return false;
            SourceList.Add(item);
            return true;
        }
    }
}

/*
 * Carries the outcome of one attribute update: the State plus the persons, organizations,
 * executors and files that could not be applied. It serializes to XML together with a Report
 * computed from those lists.
 */
using Briraria.Delo.XSD.Email;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.Email;

[System.Serializable]
public class EmailDocumentUpdateResult
{
    public EmailDocumentUpdateState State { get; set; }
    [XmlElement]
    public string Report
    {
        // The report is always recomputed from the current contents. The empty setter gives
        // XmlSerializer a read/write property to write out, and any value read back is discarded.
        get => EmailDocumentUpdateReport.GetReport(this);
        set { }
    }
    public string DeletedFileSecurity { get; set; }
    public bool OwnerIsExternalExecutor { get; set; }  //по умолчанию false
    [XmlElement]
    public List<OfficialPersonType> OfficialPerson { get; set; } = new List<OfficialPersonType>();
    [XmlElement]
    public List<OfficialPersonType> OfficialPersonDocWho { get; set; } = new List<OfficialPersonType>();
    [XmlElement]
    public List<TaskOrganizationType> Organization { get; set; } = new List<TaskOrganizationType>();
    /// <summary>
    /// Each entry in these file lists serializes as a "File" element inside the list's own wrapper
    /// element.
    /// </summary>
    [XmlArrayItem("File")]
    public List<XSD.FileName> DocFileExtension { get; set; } = new List<XSD.FileName>();
    [XmlArrayItem("File")]
    public List<XSD.FileName> DocFileSize { get; set; } = new List<XSD.FileName>();
    [XmlArrayItem("File")]
    public List<XSD.FileName> ResFileExtension { get; set; } = new List<XSD.FileName>();
    [XmlArrayItem("File")]
    public List<XSD.FileName> ResFileSize { get; set; } = new List<XSD.FileName>();
    public List<XSD.FileName> FileConfidentional { get; set; } = new List<XSD.FileName>();
    [XmlArrayItem("OfficialPerson")]
    public List<OfficialPersonType> RepeatedExecutor { get; set; } = new List<OfficialPersonType>();
    [XmlArrayItem("OfficialPerson")]
    public List<OfficialPersonType> NotDeletedExecutors { get; set; } = new List<OfficialPersonType>();
    public bool HasDeletedExecutor { get; set; }
}

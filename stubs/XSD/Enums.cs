// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
using System;

namespace Briraria.Delo.XSD
{
    /// <summary>
    /// Kind of a package. Receipt and Reception, DocumentEditing and Editing are two spellings of
    /// one value each: the one declared first is written, either is read.
    /// </summary>
    [Serializable]
    public enum DocumentMessageType
    {
        Send = 0,
        Request = 1,
        Receipt = 2,
        Reception = Receipt,
        Notification = 3,
        Report = 4,
        Registration = 5,
        DocumentEditing = 6,
        Editing = DocumentEditing,
        Failure = 7,
    }

    /// <summary>
    /// Kind of a document in the package; Incomong and Incoming are one value, Outgoing and Created
    /// (an outgoing card as its export and its import name it) another, and so are Project and
    /// OutputIncoming (the name the subscription code tests a project by).
    /// </summary>
    [Serializable]
    public enum DocumentType
    {
        Incomong = 0,
        Incoming = Incomong,
        Outgoing = 1,
        Created = Outgoing,
        Project = 3,
        MainDocument = 4,
        OutputIncoming = Project,
    }

    /// <summary>
    /// KIND_RESOLUTION: 1 a resolution (assignment), 2 an item (clause, check).
    /// </summary>
    [Serializable]
    public enum TaskType
    {
        Resolution = 1,
        Assignment = Resolution,
        Clause = 2,
        Check = Clause,
    }

    /// <summary>
    /// KIND of a project visa/sign row: 1 a signature, 2 a visa.
    /// </summary>
    [Serializable]
    public enum ApprovalKind
    {
        Sign = 1,
        Visa = 2,
    }

    /// <summary>
    /// CONTROL_STATE of a resolution.
    /// </summary>
    [Serializable]
    public enum ControlState
    {
        NotControl = 0,
        UnderControl = 1,
        EndedControl = 2,
        Execution = 3,
    }

    [Serializable]
    public enum Sex
    {
        UnDefined = 0,
        Man = 1,
        Woman = 2,
    }

    [Serializable]
    public enum AdditionalFieldType
    {
        String,
        Date,
        Decimal,
        Bool,
    }

    /// <summary>
    /// PRJ_STAGE of a project; used only as its number (see Document.Status).
    /// </summary>
    [Serializable]
    public enum Status
    {
    }

    /// <summary>
    /// E_DOCUMENT of a card; used only as its number (see Document.EDocument).
    /// </summary>
    [Serializable]
    public enum EDocument
    {
    }

    /// <summary>
    /// ISN_SIGN_KIND of a signature; used only as its number (see EDS.KindID).
    /// </summary>
    [Serializable]
    public enum EDSKind
    {
    }
}

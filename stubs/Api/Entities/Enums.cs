// Stand-in for the host program's platform API: the host's kinds, flags and table-name symbols.
using System;

namespace Briraria.Delo96.Api.Entities
{
    /// <summary>The kind of a card (DOC_RC.KIND_DOC, DOCGROUP_CL.RC_TYPE, REF_LINK.KIND_LINKED_DOC).
    /// The module spells several kinds more than one way; each spelling is the same value.
    /// Kinds below <see cref="SHABLON"/> are rows one can link to and send.</summary>
    public enum KIND_DOC
    {
        UNKNOWN = 0,
        INCOMING = 1, INCOMING_LETTER = 1,
        LETTER = 2, COLLECTIVE_LETTER = 2,
        OUTGOING = 3, OUTCOMING_DOCUMENT = 3, OUTGOING_DOCUMENT = 3, Outgoing = 3, DOCUMENT_INCOMING = 3,
        PROJECT = 7,
        RESOLUTION = 8,
        SHABLON = 10,
        IMPORT_DOCUMENT = 11,
    }

    /// <summary>The kind of a subscription's object (SEV_SUBSCRIBE.KIND_DOC): documents keep their
    /// KIND_DOC, a project is 7.</summary>
    public enum DocKind
    {
        Project = 7,
    }

    /// <summary>Document-group kinds, compared with DOCGROUP_CL.RC_TYPE.</summary>
    public enum DOC_TYPES
    {
        ISHODQ = 1,
        URLICO = 2,
        BLANK = 3,
    }

    /// <summary>The kind of a card's author, compared with DOCGROUP_CL.RC_TYPE.</summary>
    public enum AUTHOR_KIND
    {
        ORGANIZ = 1,
        CITIZEN = 2,
    }

    /// <summary>IS_NODE of a DEPARTMENT row: 0 a department, 1 a person.</summary>
    public enum IS_NODE
    {
        IS_DEP_NODE = 0,
    }

    public enum IS_NOT
    {
        FALSE = 0,
    }

    public enum TRI_STATE
    {
        On = 1,
    }

    public enum OLD_LINK_TYPE
    {
        DELO_COPY96 = 1,
    }

    public enum OLD_LINK_TYPE_DIR
    {
        OUT = 1,
    }

    /// <summary>REF_FILE.ISN_FILE_TYPE: 1 is the main file.</summary>
    public enum REF_FILE_TYPE
    {
        MAIN = 1,
    }

    /// <summary>SEV_REPORT.ISN_REPORT_EVENT of a send result.</summary>
    public enum REPORT_EVENT_TYPE
    {
        Sended = 1,
        Error = 8,
    }

    /// <summary>REF_SEND.ANSWER: 1 awaiting the registration number, 2 registered, 3 refused.</summary>
    public enum ANSWER_TYPE
    {
        AwaitRegistrationNumber = 1,
    }

    /// <summary>The positions (from 0) of the flags in SEV_SUBSCRIBE.SUBSCRIPTIONS; each
    /// subscription has two names of one value.</summary>
    public enum SEV_SUBSCRIPTION
    {
        Receive = 0, SEV_SUBSC_RECEPTION = 0,
        Register = 1, SEV_SUBSC_REGISTRATION = 1,
        Forwarding = 2, SEV_SUBSC_FORWARDING = 2,
        Consideration = 3, SEV_SUBSC_CONSIDERATION = 3,
        Report = 4, SEV_SUBSC_EXECUTION_INFORMATION = 4,
        Redirect = 5, SEV_SUBSC_REDIRECTION = 5,
        Answer = 6, SEV_SUBSC_ANSWER = 6,
        VisaDirection = 7, SEV_SUBSC_VISA_DIRECTION = 7,
        SignDirection = 8, SEV_SUBSC_SIGN_DIRECTION = 8,
        VisaInformation = 9, SEV_SUBSC_VISA_INFORMATION = 9,
        SignInformation = 10, SEV_SUBSC_SIGN_INFORMATION = 10,
        ProjectRegistrationSubscription = 11, SEV_SUBSC_PROJECT_REGISTRATION = 11,
        AddresseeRegSubscription = 12, SEV_SUBSC_ADDRESSEE_REG = 12,
    }

    // Table names, for nameof(...): the module names association objects by them.
    public static class DOC_RC { }
    public static class REF_FILE { }
    public static class RESOLUTION { }
    public static class REPLY { }
    public static class PRJ_VISA_SIGN { }
    public static class CONTACT { }
    public static class CITIZEN { }
    public static class DOCGROUP_CL { }
    public static class SECURITY_CL { }
    public static class RUBRIC_CL { }
    public static class LINK_CL { }
    public static class REGION_CL { }
    public static class STATUS_REPLY_CL { }
    public static class RESOLUTION_CATEGORY_CL { }
    public static class RESPRJ_PRIORITY_CL { }
    public static class RESPRJ_STATUS_CL { }
}

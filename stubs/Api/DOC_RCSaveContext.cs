// Stand-in for the host program's platform API: where the user works (card index and cabinet).
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo96.Api
{
    /// <summary>The card index (a DEPARTMENT DUE) and cabinet cards are registered and viewed in.
    /// Unless set, they are the current user's USER_CL.DUE_CARD and ISN_CABINET.</summary>
    public class DOC_RCSaveContext
    {
        string _card;
        long? _cabinet;

        public static DOC_RCSaveContext Current { get; set; } = new DOC_RCSaveContext();

        public string CURRENT_CARD { get => _card ?? UserContext.Current.USER_CL?.DUE_CARD; set => _card = value; }

        public long CURRENT_CAB { get => _cabinet ?? UserContext.Current.USER_CL?.ISN_CABINET ?? 0; set => _cabinet = value; }

        public CARD_Ref CardRef => string.IsNullOrEmpty(CURRENT_CARD) ? null : new CARD_Ref(CURRENT_CARD);

        public CABINET_Ref CabinetRef => CURRENT_CAB == 0 ? null : new CABINET_Ref(CURRENT_CAB);
    }

    /// <summary>Which folders of a cabinet a stored value is about.</summary>
    [System.Flags]
    public enum FolderContentType
    {
        DocFolders = 1,
        AdditionFolders = 2,
        ARMFolders = 4,
    }
}

/*
 * Collects a claim's recipients, attachments, links, tasks and settings, then builds a Claim from
 * them and serializes it as UTF-8 XML. The caller fills the four lists and the properties. The
 * DontInclude flags, all false after construction, decide which links, items, resolutions and
 * subscriptions ToXML copies. From each entity ToXML takes only its identifier, and from Sender
 * only its DUE.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD.Claim;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api.Entities;
using Resolution = Briraria.Delo.Sev.XSD.Claim.Resolution;

namespace Briraria.Delo.Sev;
using System.Linq;

[Serializable]
public class ClaimViewModel
{
    public List<REF_SEND_Entity> Recipients = new();
    public List<ClaimAttachmentViewModel> Attachments = new();
    public List<REF_LINK_Entity> Links = new();
    /// <summary>
    /// ToXML keeps a task only when its IsItem or IsResolution flag is set and the matching
    /// DontInclude flag is false.
    /// </summary>
    public List<RESOLUTION_Entity> Tasks = new();

    public bool CheckIOD { get; set; }

    public bool IsIOD { get; set; }

    public bool DontIncludeItems { get; set; }

    public bool DontIncludeResolutions { get; set; }

    public bool DontIncludeLinks { get; set; }

    public bool DontIncludeSubscriptions { get; set; }

    public ClaimViewModel()
    {
        DontIncludeItems = false;
        DontIncludeResolutions = false;
        DontIncludeLinks = false;
        DontIncludeSubscriptions = false;
    }

    /// <summary>
    /// First() throws on an empty Recipients list.
    /// </summary>
    public ORGANIZ_CL_Entity Recipient => Recipients.First().ORGANIZ_Ref.Entity;

    public ORGANIZ_CL_Entity Sender { get; set; }

    public SendDocumentRuleConfig Config { get; set; }

    public Subscriptions Subscriptions { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }

    public string RecipientCertificateID { get; set; }

    public string Error { get; set; }

    /// <summary>
    /// Example: with DontIncludeItems true, a task with only IsItem set is dropped. A task with
    /// IsResolution set stays unless DontIncludeResolutions is also true. DontIncludeSubscriptions
    /// swaps in Subscriptions.Empty. Attachments and recipients are copied without filtering.
    /// </summary>
    public string ToXML()
    {
        // Recipients must hold at least one entry, because DocRc takes its document id from the
        // first one. Sender must be set, or the DUE lookup fails.
        var claim = new Claim
        {
            IsIOD = IsIOD,
            CheckIOD = CheckIOD,
            Body = Body,
            DocRc = new DocRc { ISN_DOC = Recipients.First().ISN_REF_DOC },
            RefFileList = new(Attachments.Select(a => new RefFile
            {
                Confidential = a.Confidential,
                Path = a.Path,
                ISN_REF_FILE = a.FileId
            })),
            RefLinkList = new(DontIncludeLinks ? [] : Links.Select(l => new RefLink { ISN_REF_LINK = l.ISN_REF_LINK })),
            RefSendList = new(Recipients.Select(r => new RefSend { ISN_REF_SEND = r.ISN_REF_SEND })),
            ResolutionList = new(Tasks.Where(t => t.IsItem && !DontIncludeItems || t.IsResolution && !DontIncludeResolutions)
                .Select(t => new Resolution { ISN_RESOLUTION = t.ISN_RESOLUTION })),
            Subject = Subject,
            Config = Config,
            Subscriptions = DontIncludeSubscriptions ? Subscriptions.Empty : Subscriptions,
            Sender = new OrganizationRef { DUE = Sender.DUE }
        };
        return claim.SerializeToXml(new UTF8Encoding());
    }
}

/// <summary>
/// ToXML copies only FileId, as ISN_REF_FILE, along with Confidential and Path into each RefFile.
/// </summary>
[Serializable]
public class ClaimAttachmentViewModel
{
    public long FileId { get; set; }
    public bool Confidential { get; set; }
    public string Path { get; set; }

    public string DisplayName { get; set; }

    public string DisplayDescription { get; set; }

    public int Filesize { get; set; }

    public bool CanView { get; set; }

    public long DocID { get; set; }

    public bool IsResFile { get; set; }

    public bool IsPointFile { get; set; }
}

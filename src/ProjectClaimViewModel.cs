/*
 * Holds the data for a project claim (recipients, completed visa/sign entries, attachments, links,
 * subscriptions, sender, subject and body) and maps it into the ProjectClaim XSD object, which
 * ToXML then serializes to XML. Two flags let a caller drop links or subscriptions from the output
 * without clearing the lists themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Sev.XSD.Claim;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo.Common;

namespace Briraria.Delo.Sev
{
	[Serializable]
	public class ProjectClaimViewModel
	{
		/// <summary>
		/// Entries the claim is addressed to. The first one supplies both the Recipient
		/// organization and the project identifier written by ToXSD, so the list must not be empty
		/// when either is used.
		/// </summary>
		public List<PRJ_VISA_SIGN_Entity>	Recipients = new List<PRJ_VISA_SIGN_Entity>();
		/// <summary>
		/// Becomes CompleteVisaSignList in ToXSD, while Recipients becomes VisaSignList.
		/// </summary>
		public List<PRJ_VISA_SIGN_Entity>	VisaSign   = new List<PRJ_VISA_SIGN_Entity>();

		public bool CheckIOD { get; set; }
		public bool IsIOD { get; set; }

		public List<ClaimAttachmentViewModel>	Attachments	= new List<ClaimAttachmentViewModel>();
		public List<REF_LINK_Entity>			Links		= new List<REF_LINK_Entity>();

		public bool DontIncludeLinks { get; set; }
		public bool DontIncludeSubscriptions { get; set; }

		public ProjectClaimViewModel()
		{
			DontIncludeLinks = false;
			DontIncludeSubscriptions = false;
		}

		/// <summary>
		/// First() throws on an empty Recipients list. The organization is reached through the
		/// first recipient's person reference.
		/// </summary>
		public ORGANIZ_CL_Entity Recipient
		{
			get { return Recipients.First().PERSON_Ref.Entity.ORGANIZ_Ref.Entity; }
		}

		public ORGANIZ_CL_Entity Sender { get; set; }

		public XSD.Rule.SendProjectRuleConfig Config { get; set; }
		public Briraria.Delo.XSD.Subscriptions Subscriptions { get; set; }

		public string Subject { get; set; }

		public string Body { get; set; }

		/// <summary>
		/// Sender must be set before this is called, because its DUE is read directly. When
		/// DontIncludeSubscriptions is true, Subscriptions.Empty is sent instead of Subscriptions.
		/// When DontIncludeLinks is true, RefLinkList is an empty list rather than null.
		/// </summary>
		public ProjectClaim ToXSD()
		{
			var recipient = Recipients.First();
			return new ProjectClaim
				   {
					   Body = Body,
					   Config = Config,
					   Sender = new OrganizationRef { DUE = Sender.DUE },
					   PrjRc = new PrjRc { ISN_PRJ = recipient.ISN_PRJ },
					   Subject = Subject,
					   Subscriptions = DontIncludeSubscriptions ? Briraria.Delo.XSD.Subscriptions.Empty : Subscriptions,
					   RefFileList = new List<RefFile>(Attachments.Select(a => new RefFile
						                        {
													ISN_REF_FILE = a.FileId,
													Confidential = a.Confidential,
													Path = a.Path
						                        })),
						RefLinkList = new List<RefLink>(DontIncludeLinks ? Enumerable.Empty<RefLink>() : Links.Select(l => new RefLink
													{
														ISN_REF_LINK = l.ISN_REF_LINK
													})),
						VisaSignList = new List<VisaSign>(Recipients.Select(r => new VisaSign
						                     {
						                     	ISN_PRJ_VISA_SIGN = r.ISN_PRJ_VISA_SIGN,
						                     })),
						CompleteVisaSignList = new List<VisaSign>(VisaSign.Select(vs => new VisaSign
						                     {
						                     	ISN_PRJ_VISA_SIGN = vs.ISN_PRJ_VISA_SIGN,
						                     })),
				   };
		}

		public string ToXML()
		{
			return XmlSerializationHelper.SerializeToXml(ToXSD());
		}
	}
}

/*
 * Picks, from the rules linked to a participant, the first one that fits a given rule kind and
 * context, or returns null when none fits. Rule matches an owner department and a document-group
 * code prefix. ReceiveDocumentRule first maps an incoming document's recipients to departments of
 * the receiving branch, then matches the main document's group name against wildcard patterns
 * stored in each rule's filter config. In both methods, deleted rules are skipped and the order of
 * the participant's rule links decides which rule wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Briraria.Delo.Common;
using Briraria.Delo.Sev;
using Briraria.Delo.Sev.XSD;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using Briraria.Delo.XSD;

namespace Briraria.Delo.Sev.Service {
	public class RuleHelper {
		public static SEV_RULE_Entity Rule(SEV_PARTICIPANT_Ref participantRef, DOCGROUP_CL_Ref docGroupRef, DEPARTMENT_Entity ownerDepartment, long ruleKind) {
			foreach(var ruleLink in participantRef.Entity.SEV_PARTICIPANT_RULE_List) {
				// Each rule is reloaded rather than read from cache, so the check sees its current
				// fields.
				var rule = EntityHelper.Load<SEV_RULE_Entity>(ruleLink.RULE_Ref, LoadOptions.Reload);

				if(rule.DELETED == 1) {continue;}

				if(rule.RULE_KIND != ruleKind) {continue;}

				// The department filter applies only when the rule names a department and an owner
				// department was given; otherwise any department passes.
				if(!string.IsNullOrEmpty(rule.DUE_DEP)) {
					if(ownerDepartment != null) {
						if(!rule.DUE_DEP.Equals(ownerDepartment.DUE)) { continue; }
					} 
				}

				// Prefix match: a rule with DUE_DOCGROUP "AB" accepts a group whose DUE is "ABC".
				if(!docGroupRef.DUE.StartsWith(rule.DUE_DOCGROUP)) { continue; }

				return rule;
			}

			return null;
		}

		public static SEV_RULE_Entity ReceiveDocumentRule(SEV_PARTICIPANT_Ref participantRef, DocumentInfo documentInfo, DEPARTMENT_Entity recipientBranch, int ruleKind, out List<Contact> inValidAddressee) {
			inValidAddressee = new List<Contact>();
			// Single throws unless exactly one document is flagged as main.
			var docTypeAlias = documentInfo.DocumentList.Document.Single(d => d.MainDocument).Group.Name;

			var recipientDepartments = new List<DEPARTMENT_Entity>();
			if(recipientBranch != null) {
				var recipientUID = AssociationHelper.Load(recipientBranch.LINK_ORGANIZ_Ref).GLOBAL_ID;
				var importHelper = new BaseImportHelper(null, recipientBranch);
				// Only contacts addressed to the branch's linked organization are resolved; any
				// contact that resolves to no department is reported through inValidAddressee.
				foreach(var contact in documentInfo.Header.Recipient.Contact.Where(c => c.Organization.UID == recipientUID)) {
					DEPARTMENT_Entity dept;
					if(contact.OfficialPerson != null) {
						dept = importHelper.GetOfficialPerson(contact);
					} else if(contact.Department != null) {
						dept = importHelper.GetDepartment(contact);
					} else {
						dept = recipientBranch;
					}

					if(dept == null) { inValidAddressee.Add(contact); } else { recipientDepartments.Add(dept); }
				}

				// With a branch but no resolvable recipient, no rule applies; without a branch,
				// the department checks below are skipped.
				if(recipientDepartments.Count == 0) {
					return null;
				}
			}

			var participant = EntityHelper.Load<SEV_PARTICIPANT_Entity>(participantRef, LoadOptions.Reload);

			foreach(var ruleLink in participant.SEV_PARTICIPANT_RULE_List) {
				var rule = ruleLink.RULE_Ref.Entity;

				if(rule.RULE_KIND != ruleKind) { continue; }

				if(rule.DELETED == 1) { continue; }

				// Если в правиле указано ответственное подразделение, то оно должно совпадать с узлом обработки машиночитаемого документа
				if(!string.IsNullOrEmpty(rule.DUE_DEP) && recipientBranch != null && ClassifHelper.GetDepartmentLinkFromDepartment(rule.DUE_DEP).DUE != recipientBranch.DUE) { continue; }

				// Если в правиле указано ответственное подразделение, то одно из получателей машиночитаемого документа должно с ним совпадать
				if(!string.IsNullOrEmpty(rule.DUE_DEP) && recipientBranch != null && !recipientDepartments.Any(r => r.DUE.StartsWith(rule.DUE_DEP))) {
					continue;
				}

				var docGroup = rule.DOCGROUP_Ref.Entity;

				if(docGroup.DELETED == 1) { continue; }

				var filterConfig = XmlSerializationHelper.DeserializeFromXml<FilterConfig>(rule.FILTER_CONFIG);
				var docTypeRegexp = string.Empty;
				foreach(var docType in filterConfig.DocType) {
					if(!string.IsNullOrEmpty(docType.Etalon)) {
						if(!string.IsNullOrEmpty(docTypeRegexp)) {
							docTypeRegexp += "|";
						}
						docTypeRegexp += "^";
						foreach(var c in docType.Etalon) {
							docTypeRegexp += c == '*' ? ".*" : @"\u" + ((int)c).ToString("X4");
						}
						docTypeRegexp += "$";
					}
				}

				// Each etalon is anchored, so it has to match the whole type name. If no etalon is
				// non-empty, the pattern is empty and matches every type name.
				if(Regex.IsMatch(docTypeAlias, docTypeRegexp, RegexOptions.IgnoreCase)) {
					return rule;
				}
			}

			return null;
		}
	}
}

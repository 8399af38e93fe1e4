/*
 * Builds the outgoing synchronization message for the sender organization and writes it to disk as
 * SyncInfo.xml. The constructor fills the header with the sender's contact and this system's
 * identity. AppendSenderSyncContacts collects one contact per associated department, and
 * SetRecipient names the receiving organization. Export then stamps fresh identifiers and the time
 * and serializes the result. Export sends whatever list AppendSenderSyncContacts last built, so
 * that call comes before it.
 */
using Briraria.Delo.Common;
using Briraria.Delo.Utils;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ContactAddress = Briraria.Delo.XSD.Address;

namespace Briraria.Delo.Sev.Sync
{
    public class SyncInfoBuilder
    {
        /// <summary>
        /// Заголовок сообщения
        /// </summary>
        private MessageHeader _header;

        /// <summary>
        /// Организация-отправитель
        /// </summary>
        private ORGANIZ_CL_Entity _sender;

        /// <summary>
        /// Контакты
        /// </summary>
        private List<SyncContact> _contacts;


        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="senderOrganization"></param>
        public SyncInfoBuilder(ORGANIZ_CL_Entity senderOrganization)
        {
            _header = new MessageHeader();
            _sender = senderOrganization;
            // The sender contact is built from the department linked to the organization's DUE and
            // then stripped of local identifiers, like every other contact here.
            var owner = ClassifHelper.GetDepartmentLinkFromOrganization(senderOrganization.DUE);
            var contact = ExportBuilder.CreateContact(owner, senderOrganization, null, null);
            ClearContactLID(ref contact);
            var eDMS = new DELO_OWNER_Ref().Entity;

            _header.Version = "1.0";
            _header.ResourceID = 0;
            _header.Sender = new Sender();
            _header.Sender.Contact = contact;
            // The EDMS block describes this installation, taken from the owner entity's system id,
            // name and version.
            _header.Sender.EDMS = new EDMS { UID = eDMS.SYS_ID, Name = eDMS.SYS_NAME, Version = eDMS.SYS_VERSION };

            var syncInfo = new ResourceInfo();
            syncInfo.UID = 0;
            syncInfo.UniqueName = "SyncInfo.xml";
            // The header lists a single resource with UID 0, named the same as the file Export
            // writes.
            _header.ResourceList.Resource.Add(syncInfo);
        }


        /// <summary>
        /// Добавляет контакты, связанные с учреждением организации-отправителя
        /// </summary>
        public void AppendSenderSyncContacts()
        {
            // Each call starts a new list, so a repeated call replaces the earlier contacts
            // instead of adding to them.
            _contacts = new List<SyncContact>();
            var departments = SyncHelper.GetDepartmentsWithAssociation(_sender.DUE);
            foreach (var department in departments)
            {
                var contact = ExportBuilder.CreateContact(department, _sender, null, null);
                ClearContactLID(ref contact);
                var syncContact = new SyncContact { Contact = contact };
                // Only a DELETED value of exactly 1 marks the contact as deleted; 0 or any other
                // value leaves it active.
                syncContact.ContactInfo.Deleted = department.DELETED == 1;
                syncContact.ContactInfo.IdentityCode = department.DUE;
                _contacts.Add(syncContact);
            }
        }


        /// <summary>
        /// Устанавливает получателя синхронизации
        /// </summary>
        /// <param name="refOrganiz"></param>
        public void SetRecipient(ORGANIZ_CL_Ref refOrganiz)
        {
            var contact = ExportBuilder.CreateContact(refOrganiz, null, null);
            ClearContactLID(ref contact);
            // A new Recipient replaces any earlier one, so after two calls only the last
            // organization is in the header.
            _header.Recipient = new Recipient();
            _header.Recipient.Contact.Add(contact);
        }


        public void Export(string path)
        {
            _header.Time = DateTime.Now;
            // MessageID and ReturnID get new 32-hex-digit GUIDs on every Export, so exporting
            // twice yields two distinct messages; SyncReportBuilder takes the ReturnID as its
            // report's MessageID.
            _header.MessageID = Guid.NewGuid().ToString("N");
            _header.ReturnID = Guid.NewGuid().ToString("N");
            var syncInfoDocument = new SyncInfo();
            syncInfoDocument.Header = _header;
            syncInfoDocument.SyncDepartments.OperationName = "Синхронизация ДЛ";
            syncInfoDocument.SyncDepartments.SyncContacts = _contacts;

            // path names a directory, and the file inside it is always called SyncInfo.xml.
            var xmlInfoPath = Path.Combine(path, "SyncInfo.xml");
            XmlSerializationHelper.SerializeToFile(syncInfoDocument, xmlInfoPath);
        }


        /// <summary>
        /// Очищает идентификаторы
        /// </summary>
        /// <param name="contact"></param>
        private void ClearContactLID(ref Contact contact)
        {
            // Nulls the LID of the organization, the official person, the department and each
            // address region, and skips any part that is null.
            if (contact.Organization != null)
            {
                contact.Organization.LID = null;
            }

            if (contact.OfficialPerson != null)
            {
                contact.OfficialPerson.LID = null;
            }

            if (contact.Department != null)
            {
                contact.Department.LID = null;
            }

            if (contact.Address != null)
            {
                // ToList is needed because ForEach exists on List, not on the filtered sequence;
                // addresses without a Region are left alone.
                contact.Address
                    .Where(a => a.Region != null)
                    .ToList()
                    .ForEach(a => a.Region.LID = null);
            }
        }
    }
}

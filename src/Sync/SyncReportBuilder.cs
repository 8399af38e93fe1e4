/*
 * Builds the reply report to a received synchronization message. The constructor swaps the roles
 * in the incoming header, so the report goes back to the original sender and answers its ReturnID.
 * AddContactResult collects the import results for each contact, and GetSyncReport wraps the
 * header and that list into a SyncReport stamped with the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.XSD;
using Briraria.Delo.Common;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Sev.Sync
{
    public class SyncReportBuilder
    {
        /// <summary>
        /// Заголовок сообщения
        /// </summary>
        private MessageHeader _header;

        /// <summary>
        /// Контакты с результатами импорта
        /// </summary>
        private List<ResultContact> _contacts;


        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="header"></param>
        public SyncReportBuilder(MessageHeader header)
        {
            _contacts = new List<ResultContact>();
            var eDMS = new DELO_OWNER_Ref().Entity;

            _header = new MessageHeader();
            _header.Version = "1.0";
            // Using the incoming ReturnID as MessageID ties this report to the message it answers,
            // and a new ReturnID lets a later reply refer to this one.
            _header.MessageID = header.ReturnID;
            _header.ReturnID = Guid.NewGuid().ToString("N");
            _header.ResourceID = 0;
            _header.Recipient = new Recipient();
            _header.Recipient.Contact.Add(header.Sender.Contact);
            _header.Recipient.EDMS = header.Sender.EDMS;

            var reportInfo = new ResourceInfo();
            reportInfo.UID = 0;
            reportInfo.UniqueName = "SyncReport.xml";
            _header.Sender = new Sender();
            // The report's sender is the first recipient contact of the incoming message, or null
            // if that message listed none.
            _header.Sender.Contact = header.Recipient.Contact.FirstOrDefault();
            _header.Sender.EDMS = new EDMS { UID = eDMS.SYS_ID, Name = eDMS.SYS_NAME, Version = eDMS.SYS_VERSION };
            _header.ResourceList.Resource.Add(reportInfo);
        }


        /// <summary>
        /// Добавляет контактную информацию с результатами импорта
        /// </summary>
        public void AddContactResult(SyncContact syncContact, List<string> result)
        {
            var resultContact = new ResultContact();
            resultContact.SyncContact = syncContact;
            // The result strings for this contact are stored exactly as passed in.
            resultContact.ResultInfo.Result = result;
            _contacts.Add(resultContact);
        }


        /// <summary>
        /// Формирует доклад синхронизации
        /// </summary>
        public SyncReport GetSyncReport()
        {
            var syncReportDocument = new SyncReport();
            syncReportDocument.Header = _header;
            // Time is set on each call, so it shows when the report was assembled, not when the
            // builder was created.
            syncReportDocument.Header.Time = DateTime.Now;
            syncReportDocument.SyncDepartments.OperationName = "Доклад о синхронизации ДЛ";
            syncReportDocument.SyncDepartments.ResultContact = _contacts;

            return syncReportDocument;
        }
    }
}

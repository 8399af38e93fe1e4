using System.Collections.Generic;
using Briraria.Delo.Common;
using Briraria.Delo.Sev.XSD.Rule;
using Briraria.Delo.XSD;
using System.Linq;
using System.Text;
using System;
using Briraria.Delo96.Api.Entities.Helpers;

namespace Briraria.Delo.Sev.Service
{
    /// <summary>
    /// Помошник работы с пользовательскими хранилищами правил и паспортов
    /// </summary>
    public static class SevCustomStorageHelper
    {
        /// <summary>
        /// Storage keys are built from the object ISN, the participant ISN and the owner ISN.
        /// Changing any of these formats leaves values stored under the old keys unreachable.
        /// </summary>
        private const string REPORT_CS_ID = "Briraria.Delo.Sev.DocumentInfo:ISN#{0}$ParticipantIsn#{1}$OwnerIsn{2}";
        private const string REPORT_HASH_CS_ID = "Briraria.Delo.Sev.ReportHash:ISN#{0}$ParticipantIsn#{1}$OwnerIsn{2}";

        private const string REPORT_RULE_CS_ID = "Briraria.Delo.Sev.ReportRule:ISN#{0}$ParticipantIsn#{1}$OwnerIsn{2}";
        private const string REPORT_PRJ_RULE_CS_ID = "Briraria.Delo.Sev.ReportProjectRule:ISN#{0}$ParticipantIsn#{1}$OwnerIsn{2}";

        /// <summary>
        /// Format with two placeholders; the second takes an ISN.
        /// </summary>
        internal const string ObjectSendTimePrefix = "SevUpdateMessage|{0}.SEND_TIME:ISN#{1}";

        /// <summary>
        /// Загрузка текущего значения паспорта
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        /// <returns></returns>
        public static DocumentInfo LoadPassprot(long isn, long participantIsn, long ownerIsn)
        {
            // Loaders treat an empty or missing value as "nothing stored" and return null rather
            // than deserializing.
            string key = string.Format(REPORT_CS_ID, isn, participantIsn, ownerIsn);
            List<string> data = CUSTOM_STORAGE_Helper.Load(key);
            string text = RestoreText(data);
            if (String.IsNullOrEmpty(text))
                return null;
            return XmlSerializationHelper.DeserializeFromXml<DocumentInfo>(text);
        }

        /// <summary>
        /// Сохранение паспорта
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        /// <param name="docInfo">Паспорт сообщения</param>
        public static void SavePassport(long isn, long participantIsn, long ownerIsn, DocumentInfo docInfo)
        {
            if (docInfo == null)
                return;
            string text = XmlSerializationHelper.SerializeToXml(docInfo);
            string key = string.Format(REPORT_CS_ID, isn, participantIsn, ownerIsn);
            string[] data = PrepareText(text);
            // An empty set is written first, the same write the Delete methods use to remove a
            // value, and then the new chunks are saved.
            CUSTOM_STORAGE_Helper.Save(key, new string[0]);
            CUSTOM_STORAGE_Helper.Save(key, data);
        }

        /// <summary>
        /// Удаление паспорта
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        public static void DeletePassport(long isn, long participantIsn, long ownerIsn)
        {
            string key = string.Format(REPORT_CS_ID, isn, participantIsn, ownerIsn);
            // Deletion is done by saving an empty chunk set under the key.
            CUSTOM_STORAGE_Helper.Save(key, new string[0]);
        }

        /// <summary>
        /// Загрузить правило отчет СЭВ для документа, участника и владельца
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        /// <returns></returns>
        public static SendReportRule LoadReportRule(long isn, long participantIsn, long ownerIsn)
        {
            string key = string.Format(REPORT_RULE_CS_ID, isn, participantIsn, ownerIsn);
            List<string> data = CUSTOM_STORAGE_Helper.Load(key);
            string text = RestoreText(data);
            if (String.IsNullOrEmpty(text))
                return null;
            return XmlSerializationHelper.DeserializeFromXml<SendReportRule>(text);
        }

        /// <summary>
        /// Сохранить правило отчет СЭВ для документа, участника и владельца
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        /// <param name="rule">Правило</param>
        public static void SaveReportRule(long isn, long participantIsn, long ownerIsn, SendReportRule rule)
        {
            if (rule == null)
                return;
            string text = XmlSerializationHelper.SerializeToXml(rule);
            string key = string.Format(REPORT_RULE_CS_ID, isn, participantIsn, ownerIsn);
            string[] data = PrepareText(text);
            // Unlike SavePassport, this save does not write an empty set first.
            CUSTOM_STORAGE_Helper.Save(key, data);
        }

        /// <summary>
        /// Удалить правило отчет СЭВ для документа, участника и владельца
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        public static void DeleteReportRule(long isn, long participantIsn, long ownerIsn)
        {
            string key = string.Format(REPORT_RULE_CS_ID, isn, participantIsn, ownerIsn);
            CUSTOM_STORAGE_Helper.Save(key, new string[0]);
        }

        /// <summary>
        /// Загрузить правило отчет СЭВ для проекта, участника и владельца
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        /// <returns></returns>
        public static SendProjectReportRule LoadProjectReportRule(long isn, long participantIsn, long ownerIsn)
        {
            string key = string.Format(REPORT_PRJ_RULE_CS_ID, isn, participantIsn, ownerIsn);
            List<string> data = CUSTOM_STORAGE_Helper.Load(key);
            string text = RestoreText(data);
            if (String.IsNullOrEmpty(text))
                return null;
            return XmlSerializationHelper.DeserializeFromXml<SendProjectReportRule>(text);
        }

        /// <summary>
        /// Сохранить правило отчет СЭВ для проекта, участника и владельца
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        /// <param name="rule">Правило</param>
        public static void SaveProjectReportRule(long isn, long participantIsn, long ownerIsn, SendProjectReportRule rule)
        {
            if (rule == null)
                return;
            string text = XmlSerializationHelper.SerializeToXml(rule);
            string key = string.Format(REPORT_PRJ_RULE_CS_ID, isn, participantIsn, ownerIsn);
            string[] data = PrepareText(text);
            CUSTOM_STORAGE_Helper.Save(key, data);
        }

        /// <summary>
        /// Удалить правило отчет СЭВ для проекта, участника и владельца
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        public static void DeleteProjectReportRule(long isn, long participantIsn, long ownerIsn)
        {
            string key = string.Format(REPORT_PRJ_RULE_CS_ID, isn, participantIsn, ownerIsn);
            CUSTOM_STORAGE_Helper.Save(key, new string[0]);
        }

        /// <summary>
        /// Загрузить хеш-код отчета СЭВ для документа, участника и владельца
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        /// <returns></returns>
        public static byte[] LoadHash(long isn, long participantIsn, long ownerIsn)
        {
            string key = string.Format(REPORT_HASH_CS_ID, isn, participantIsn, ownerIsn);
            List<string> data = CUSTOM_STORAGE_Helper.Load(key);
            string text = RestoreText(data);
            if (String.IsNullOrEmpty(text))
                return null;
            // The hash is stored as Base64 text and goes through the same chunking as the XML
            // values.
            return Convert.FromBase64String(text);
        }

        /// <summary>
        /// Сохранить хеш-код отчета СЭВ для документа, участника и владельца
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        public static void SaveHash(long isn, long participantIsn, long ownerIsn, byte[] hash)
        {
            if (hash == null)
                return;
            string key = string.Format(REPORT_HASH_CS_ID, isn, participantIsn, ownerIsn);
            string text = Convert.ToBase64String(hash);
            string[] data = PrepareText(text);
            CUSTOM_STORAGE_Helper.Save(key, data);
        }

        /// <summary>
        /// Удалить хеш-код отчета СЭВ для документа, участника и владельца
        /// </summary>
        /// <param name="isn">Идентификатор объекта учета</param>
        /// <param name="participantIsn">Идентификатор участника обмена</param>
        /// <param name="ownerIsn">Идентификатор организация владельца объекта учета</param>
        public static void DeleteHash(long isn, long participantIsn, long ownerIsn)
        {
            string key = string.Format(REPORT_HASH_CS_ID, isn, participantIsn, ownerIsn);
            CUSTOM_STORAGE_Helper.Save(key, new string[0]);
        }

        /// <summary>
        /// Rebuilds a value from chunks. Each chunk starts with a 10-digit zero-padded index, so
        /// sorting by that prefix as text gives numeric order. The prefix is then removed. An empty
        /// list yields an empty string, and a chunk shorter than 10 characters throws.
        /// </summary>
        private static string RestoreText(List<string> chunks)
        {
            StringBuilder builder = new StringBuilder();
            foreach (string line in chunks.OrderBy(s => s.Substring(0, 10)))
                builder.Append(line.Substring(10));
            return builder.ToString();
        }

        /// <summary>
        /// Splits text into pieces of 1990 characters, each prefixed with its 10-digit index,
        /// giving at most 2000 characters per chunk. For example, a length of 4000 gives 2 full
        /// chunks and rem 20, so three chunks indexed 0000000000, 0000000001 and 0000000002, the
        /// last holding 20 characters. Empty text gives an empty array.
        /// </summary>
        private static string[] PrepareText(string text)
        {
            int fullChunks = text.Length / 1990;
            int rem = text.Length % 1990;
            string[] data = new string[fullChunks + (rem > 0 ? 1 : 0)];
            for (int i = 0; i < fullChunks; i++)
                data[i] = i.ToString("0000000000") + text.Substring(i * 1990, 1990);
            // The partial tail chunk takes the index right after the full chunks, so it sorts
            // last when the value is restored.
            if (rem > 0)
                data[fullChunks] = fullChunks.ToString("0000000000") + text.Substring(fullChunks * 1990);
            return data;
        }
    }
}

using System.Collections.Generic;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Sev.Service
{
    /// <summary>
    /// Реализует основные функции ассоциациями, которые фиксируют UID объектов в системе СЭВ на объектах Дело.
    /// </summary>
    public static class AssociationHelper
    {
		/// <summary>
		/// Static initialisation creates the shared instance once per application domain. If its
		/// constructor throws, every member of this class fails.
		/// </summary>
		public static readonly SevAssociationHelper Default = new SevAssociationHelper(null);

        internal static string GetOrCreateUID(string objectName, object id, string ownerId, string senderID) { return Default.GetOrCreateUID(objectName, id, ownerId, senderID); }

        internal static string GetOrCreateUID(string objectName, object id, string ownerId) { return Default.GetOrCreateUID(objectName, id, ownerId, null); }

        /// <summary>
        /// Устанавливает UID объектам в соответствии с другой системой. При вызове этого метода
        /// удаляются все предыдущие ассоциации для данного объекта (у объекта может быть только одна ассоциация,
        /// с текущей реализацией неизвестно где еще он используется).
        /// </summary>
        internal static void AssignUID(string objectName, object id, string uid, string ownerId) { Default.AssignUID(objectName, id, uid, ownerId, null); }

        internal static void AssignUID(string objectName, object id, string uid, string ownerId, string senderID) { Default.AssignUID(objectName, id, uid, ownerId, senderID); }

        /// <summary>
        /// Обновляется GLOBAL_ID для существующей ассоциации.
        /// </summary>
		internal static void UpdateUID(string objectName, object id, string uid){ Default.UpdateUID(objectName, id, uid); }

        /// <summary>
        /// Удалить UID для указанной записи. Если записи нет, то метод отрабатывает без исключения.
        /// </summary>
        internal static void DeleteUID(object id, string objectName) { Default.DeleteUID(id, objectName); }

        /// <summary>
        /// Удалить UID для указанной записи. Если записи нет, то метод отрабатывает без исключения.
        /// </summary>
        internal static IEnumerable<SEV_ASSOCIATION_Entity> DeleteUID(IEnumerable<object> ids, string objectName) { return Default.DeleteUID(ids, objectName); }

        /// <summary>
        /// Returns the ISNs of local objects associated with the global id for the given object
        /// name. The caller matches contacts against this set.
        /// </summary>
        public static IEnumerable<long> Isns(string globalId, string objectName) { return Default.Isns(globalId, objectName); }

        /// <summary>
        /// Возвращает глобальный идентификатор (LOCAL_ID) по идентификатору объекта системы СЭВ (GLOBAL_ID).
        /// </summary>
        public static string LocalId(string globalId, string objectName, string ownerId, string senderID) { return Default.LocalId(globalId, objectName, ownerId, senderID); }

        public static string LocalId(string globalId, string objectName) { return Default.LocalId(globalId, objectName, null, null); }

        /// <summary>
        /// По идентификатору обекта системы СЭВ возвращает соответствующую ассоциацию.
        /// </summary>
        public static T Entity<T>(string globalId, string ownerId, LoadOptions loadOptions) where T : EntityBase { return Default.Entity<T>(globalId, ownerId, loadOptions); }

        public static T Entity<T>(string globalId) where T : EntityBase { return Default.Entity<T>(globalId, null, LoadOptions.Default); }

        public static T Entity<T>(string globalId, string ownerId) where T : EntityBase { return Default.Entity<T>(globalId, ownerId, LoadOptions.Default); }

        /// <summary>
        /// По идентификатору обекта системы СЭВ возвращает его неполную ссылку.
        /// </summary>
        public static EntityBaseRef Ref<T>(string globalId) where T : EntityBase { return Default.Ref<T>(globalId, null, null); }

        /// <summary>
        /// По идентификатору обекта системы СЭВ возвращает его неполную ссылку.
        /// </summary>
        public static EntityBaseRef Ref<T>(string globalId, string ownerId, string senderID) where T : EntityBase { return Default.Ref<T>(globalId, ownerId, senderID); }

        /// <summary>
        /// Returns references to files associated with the global id within the given owner.
        /// </summary>
        public static IEnumerable<REF_FILE_Ref> FileRef(string globalID, string ownerID) { return Default.FileRef(globalID, ownerID); }

        public static IEnumerable<RESOLUTION_Ref> ResolutionRef(string globalID, string ownerID) { return Default.ResolutionRef(globalID, ownerID); }

        public static IEnumerable<RESOLUTION_Ref> ResolutionRef(string globalID) { return Default.ResolutionRef(globalID, null); }

        public static IEnumerable<DOC_RC_Ref> DocumentsRef(string globalID, string ownerID, string senderID) { return Default.DocumentsRef(globalID, ownerID, senderID); }

        /// <summary>
        /// Возвращает ссылку на документ по GLOBAL_ID.
        /// </summary>
        public static DOC_RC_Ref DocRef(string globalID) { return Default.DocRef(globalID); }

        /// <summary>
        /// Returns references to projects associated with the global id within the given owner and
        /// sender.
        /// </summary>
        public static IEnumerable<PRJ_RC_Ref> ProjectsRef(string globalID, string ownerID, string senderID) { return Default.ProjectsRef(globalID, ownerID, senderID); }

        public static IEnumerable<PRJ_VISA_SIGN_Ref> VisaSignRef(string globalID, string ownerID) { return Default.VisaSignRef(globalID, ownerID); }

        public static IEnumerable<PRJ_VISA_SIGN_Ref> VisaSignRef(string globalID) { return Default.VisaSignRef(globalID, null); }

        /// <summary>
        /// Возвращает ссылку на проект по GLOBAL_ID.
        /// </summary>
        public static PRJ_RC_Ref PrjRef(string globalID) { return Default.PrjRef(globalID); }

        /// <summary>
        /// Loads the association record for a local object reference.
        /// </summary>
        public static SEV_ASSOCIATION_Entity Load(EntityBaseRef refa) { return Default.Load(refa); }

        /// <summary>
        /// Loads the association record by object name and local id.
        /// </summary>
        public static SEV_ASSOCIATION_Entity Load(string objectName, object id) { return Default.Load(objectName, id); }
    }
}

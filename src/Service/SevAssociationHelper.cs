/*
 * Maps local object ids to global SEV identifiers and back. Each pair is stored as a
 * SEV_ASSOCIATION row keyed by object id and object name. Local ids are strings: a long ISN
 * becomes "ISN#" plus its digits, and a string id is used as is. Write methods either add their
 * changes to the Changes journal given to the constructor, which the caller must then save, or
 * create and save their own journal at once when none was given. Lookups go through FindByGlobal,
 * then filter by owner and sender codes and turn the stored "ISN#" ids back into numeric
 * references or entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Sev.Service
{
    /// <summary>
    /// Трансляция глобальных индексов объектов (идентификаторов) СЭВ в локальные индексы (идентификаторы).
    /// Хранение идентификтору в базе данных.
    /// </summary>
    public class SevAssociationHelper
    {
        /// <summary>
        /// Journal shared by all write methods. When it is null, each write saves its own new
        /// Changes immediately; otherwise nothing is saved here and the caller must call Save on
        /// it.
        /// </summary>
        private Changes _externalChanges;
        internal const string FileETagObjectName = "REF_FILE.ETAG";

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="externalChanges">Журнал изменений</param>
        public SevAssociationHelper(Changes externalChanges)
        {
            this._externalChanges = externalChanges;
        }

        /// <summary>
        /// Takes a database lock named after the pair before reading it, so concurrent
        /// GetOrCreateUID calls for the same object wait rather than both inserting. For objectName
        /// X and long 42 the lock name is "sev_association.X#ISN#42". Returns the existing
        /// association or null.
        /// </summary>
        private static SEV_ASSOCIATION_Entity Lock(string objectName, object id)
        {
            // Any id that is neither long nor string fails the string cast, so an int ISN must be
            // passed boxed as long.
            string strId = id is long ? "ISN#" + id.ToString() : (string)id;
            WorkContext.Current.Head.GetDBLock(string.Format("sev_association.{0}#{1}", objectName, strId));
            return new SEV_ASSOCIATION_Ref(strId, objectName).Entity;
        }

        /// <summary>
        /// Queues a new association row in the given journal without saving it; the caller decides
        /// when Save happens.
        /// </summary>
        private static void InsertUID(string objectName, string objectId, string uid, string ownerId, string senderID, Changes changes)
        {
            SEV_ASSOCIATION_Entity sevAssociationEntity = EntityUpdateHelper.CreateEmpty<SEV_ASSOCIATION_Entity>();
            sevAssociationEntity.OBJECT_ID = objectId;
            sevAssociationEntity.OBJECT_NAME = objectName;
            sevAssociationEntity.GLOBAL_ID = uid;
            sevAssociationEntity.OWNER_ID = ownerId;
            sevAssociationEntity.SENDER_ID = senderID;
            changes.Put(sevAssociationEntity);
        }

        private static void UpsertUID(string objectName, string objectId, string uid, string ownerId, string senderID, Changes changes)
        {
            // Loads the row for edit. An existing row changes only when its global id differs, and
            // then owner and sender are overwritten too, so reassigning the same uid keeps the old
            // owner and sender.
            SEV_ASSOCIATION_Entity sevAssociationEntity = EntityHelper.LoadForEdit<SEV_ASSOCIATION_Entity>(new SEV_ASSOCIATION_Ref(objectId, objectName));
            if (sevAssociationEntity != null)
            {
                if (sevAssociationEntity.GLOBAL_ID != uid)
                {
                    sevAssociationEntity.GLOBAL_ID = uid;
                    sevAssociationEntity.OWNER_ID = ownerId;
                    sevAssociationEntity.SENDER_ID = senderID;
                    changes.Put(sevAssociationEntity);
                }
            }
            else
                InsertUID(objectName, objectId, uid, ownerId, senderID, changes);
        }

        /// <summary>
        /// Получить или создать глобальный индекс объекта (идентификатор).
        /// </summary>
        /// <param name="objectName">Название таблицы</param>
        /// <param name="id">ИСН объекта</param>
        /// <param name="ownerId">Код отравителя</param>
        /// <param name="senderID">Код получателя</param>
        internal string GetOrCreateUID(string objectName, object id, string ownerId, string senderID)
        {
            // Converted here already, so Lock receives a string and passes it through unchanged.
            string strId = id is long ? "ISN#" + id.ToString() : (string)id;
            SEV_ASSOCIATION_Entity sevAssociationEntity = Lock(objectName, strId);
            // An existing association wins, so repeated calls return the same global id whatever
            // ownerId and senderID are passed.
            if (sevAssociationEntity != null)
            {
                return sevAssociationEntity.GLOBAL_ID;
            }

            // New ids use the "N" Guid format: 32 hex digits with no hyphens.
            string globalId = Guid.NewGuid().ToString("N");
            // атомарно (если номер действительно не был создан)
            Changes externalChanges = this._externalChanges ?? new Changes();
            InsertUID(objectName, strId, globalId, ownerId, senderID, externalChanges);
            // Saved here only for a private journal; with a shared one the new id is returned
            // before it is stored.
            if (this._externalChanges == null)
                externalChanges.Save();
            return globalId;
        }

        /// <summary> 
        /// Присвоить глобальный индекс объекта (идентификатор).
        /// </summary>
        /// <param name="objectName">Имя объекта.</param>
        /// <param name="id">ИСН объекта.</param>
        /// <param name="uid">Текст присваиваемого индекса.</param>
        /// <param name="ownerId">Код отравителя.</param>
        /// <param name="senderID">Код получателя</param>
        internal void AssignUID(string objectName, object id, string uid, string ownerId, string senderID)
        {
            // Blank or whitespace uids are ignored, so this method never clears an existing
            // association.
            if (string.IsNullOrWhiteSpace(uid))
                return;
            string strId = id is long ? "ISN#" + id.ToString() : (string)id;
            Changes externalChanges = this._externalChanges ?? new Changes();
            UpsertUID(objectName, strId, uid, ownerId, senderID, externalChanges);
            if (this._externalChanges == null)
                externalChanges.Save();
        }

        /// <summary>
        /// Writes the uid only when the object has no association yet, with empty owner and sender,
        /// so it never replaces an existing global id. An empty uid is ignored, but unlike
        /// AssignUID a whitespace-only uid is stored.
        /// </summary>
        internal void UpdateUID(string objectName, object id, string uid)
        {
            if (string.IsNullOrEmpty(uid))
                return;
            string strId = id is long ? "ISN#" + id.ToString() : (string)id;
            var association = new SEV_ASSOCIATION_Ref(strId, objectName).Entity;
            if (association != null)
                return;
            var externalChanges = _externalChanges ?? new Changes();
            UpsertUID(objectName, strId, uid, null, null, externalChanges);
            if (_externalChanges == null) externalChanges.Save();
        }

        /// <summary>
        /// Удалить глобальный индекс объекта (идентификатор)
        /// </summary>
        internal void DeleteUID(object id, string objectName)
        {
            string strId = id is long ? "ISN#" + id.ToString() : (string)id;
            var refa = new SEV_ASSOCIATION_Ref(strId, objectName);
            var entity = EntityHelper.LoadForEdit<SEV_ASSOCIATION_Entity>(refa);
            if (entity == null)
                return; /* не найден, игнорируем */
            // A missing association is not an error. A found row is marked deleted and queued, and
            // is saved here only for a private journal.
            entity._State = EntityStateEnum.Delete;
            Changes externalChanges = this._externalChanges ?? new Changes();
            externalChanges.Put(entity);
            if (this._externalChanges == null)
                externalChanges.Save();
        }

        /// <summary>
        /// Удалить индексы
        /// </summary>
        /// <returns>Массив удаленных ассоциаций</returns>
        internal IEnumerable<SEV_ASSOCIATION_Entity> DeleteUID(IEnumerable<object> ids, string objectName)
        {
            // Builds one reference per id with the same ISN# rule and loads them all for edit in
            // one call; ids with no row come back null and are skipped below.
            var refs = ids.Select(id =>
            {
                string strId = id is long ? "ISN#" + id.ToString() : (string)id;
                return new SEV_ASSOCIATION_Ref(strId, objectName);
            });
            var entities = EntityHelper.Load<SEV_ASSOCIATION_Entity>(refs, LoadOptions.ForEdit);
            Changes externalChanges = this._externalChanges ?? new Changes();
            foreach (var entity in entities)
            {
                if (entity != null)
                {
                    entity._State = EntityStateEnum.Delete;
                    externalChanges.Put(entity);
                }
            }
            if (this._externalChanges == null)
                externalChanges.Save();
            // The result is read from the journal's Proposed entries, filtered to association
            // entities, rather than from the loaded list.
            return externalChanges.Proposed.OfType<SEV_ASSOCIATION_Entity>();
        }

        /// <summary>
        /// Searches associations by exact global id and object name with bind parameters; an empty
        /// global id returns an empty sequence without a query.
        /// </summary>
        internal IEnumerable<SEV_ASSOCIATION_Entity> FindByGlobal(string globalId, string objectName)
        {
            if (string.IsNullOrEmpty(globalId))
                return Enumerable.Empty<SEV_ASSOCIATION_Entity>();

            var globalIDAsGUID = Guid.Empty;
            // Only for document cards: when globalId parses as a Guid and equals its "N" form (32
            // digits) or its "D" form (hyphenated, 36 characters) ignoring case, both forms are
            // searched, so an id stored in either spelling is found. Other spellings, such as one
            // in braces, are passed on unchanged.
            if (objectName == EntitiesFactory.GetEntityName(typeof(DOC_RC_Entity)) && Guid.TryParse(globalId, out globalIDAsGUID))
            {
                var formatsToCheck = new[] { "N", "D" }.Select(f => globalIDAsGUID.ToString(f));
                const string searchSeparator = "|";
                // The two forms are joined with "|", the same separator DocRef and PrjRef use to
                // pass several ISNs in one criterion.
                if (formatsToCheck.Any(f => string.Compare(f, globalId, ignoreCase: true) == 0))
                    globalId = string.Join(searchSeparator, formatsToCheck);
            }   

            // специально, как можно эффективнее
            var query = new Query<SEV_ASSOCIATION_Entity>();
            query.SA.UseBindParams = true;
            query.SetCriterion(s => s.GLOBAL_ID, globalId);
            query.SetCriterion(s => s.OBJECT_NAME, objectName);
            return EntityHelper.Search<SEV_ASSOCIATION_Entity>(query);
        }

        /// <summary>
        /// Получить ИСНы документов по глобальному идентификатору
        /// </summary>
        public IEnumerable<long> Isns(string globalId, string objectName)
        {
            // Substring(4) drops the "ISN#" prefix, so "ISN#42" yields 42; long.Parse throws for a
            // row whose id is not an ISN.
            return FindByGlobal(globalId, objectName).Select(ass => long.Parse(ass.OBJECT_ID.Substring(4)));
        }

        /// <summary>
        /// Picks one local id for a global id in priority order. Exactly one row with matching
        /// owner and sender wins; more than one throws. Otherwise exactly one row with empty owner
        /// and sender is used, and more than one throws. Anything else, including only rows of
        /// other owners, gives null. Owner and sender are compared with ==, so a null ownerId
        /// matches only a null OWNER_ID. Example: rows (A,B) and (empty,empty) with ownerId A and
        /// senderID B return the (A,B) row's id.
        /// </summary>
        public string LocalId(string globalId, string objectName, string ownerId, string senderID)
        {
            if (string.IsNullOrEmpty(globalId))
                return null;
            var associations = FindByGlobal(globalId, objectName);
            if (associations.Count() == 0)
                return null;
            if (associations.Count(ass => ass.OWNER_ID == ownerId && ass.SENDER_ID == senderID) == 1)
                return associations.Single(ass => ass.OWNER_ID == ownerId && ass.SENDER_ID == senderID).OBJECT_ID;
            if (associations.Count(ass => ass.OWNER_ID == ownerId && ass.SENDER_ID == senderID) > 1)
                throw AppTrace.Err("Не уникальный глобальный индекс (идентификатор) СЭВ '{0}':'{1}'", objectName, globalId);
            if (associations.Count(ass => string.IsNullOrEmpty(ass.OWNER_ID) && string.IsNullOrEmpty(ass.SENDER_ID)) == 1)
                return associations.Single(ass => string.IsNullOrEmpty(ass.OWNER_ID) && string.IsNullOrEmpty(ass.SENDER_ID)).OBJECT_ID;
            if (associations.Count(ass => string.IsNullOrEmpty(ass.OWNER_ID) && string.IsNullOrEmpty(ass.SENDER_ID)) > 1)
                throw AppTrace.Err("Не уникальный глобальный индекс (идентификатор) СЭВ '{0}':'{1}'", objectName, globalId);
            return null;
        }

        /// <summary>
        /// Resolves with senderID null, so a sender-specific row matches only when its SENDER_ID is
        /// null; otherwise the unowned fallback applies. No association gives null, but an
        /// association whose entity cannot be loaded throws.
        /// </summary>
        public T Entity<T>(string globalId, string ownerId, LoadOptions loadOptions) where T : EntityBase
        {
            var refa = Ref<T>(globalId, ownerId, null);
            if (refa == null)
                return null;
            var entity = EntityHelper.Load<T>(refa, loadOptions);
            if (entity == null)
                throw AppTrace.Err("Найден не связанный глобальный индекс (идентификатор) СЭВ '{0}':'{1}'", EntitiesFactory.GetEntityName(typeof(T)), globalId);
            return entity;
        }

        public EntityBaseRef Ref<T>(string globalId, string ownerId, string senderID) where T : EntityBase
        {
            if (string.IsNullOrEmpty(globalId))
                return null;
            string objectId = LocalId(globalId, EntitiesFactory.GetEntityName(typeof(T)), ownerId, senderID);
            if (string.IsNullOrEmpty(objectId))
                return null;
            // Local ids with the "ISN#" prefix become numeric primary keys, so "ISN#42" gives 42;
            // other ids are used as string keys.
            if (objectId.StartsWith("ISN#"))
                return EntityHelper.RefFromPK(typeof(T), long.Parse(objectId.Substring(4)));
            return EntityHelper.RefFromPK(typeof(T), objectId);
        }

        /// <summary>
        /// Without ownerId, every association for the global id is returned; with one, only rows of
        /// that owner and rows with neither owner nor sender are kept. Each OBJECT_ID is parsed
        /// after its first four characters, so it must carry the ISN# prefix.
        /// </summary>
        internal IEnumerable<REF_FILE_Ref> FileRef(string globalId, string ownerId)
        {
            if (string.IsNullOrEmpty(globalId))
                return Enumerable.Empty<REF_FILE_Ref>();
            return
                FindByGlobal(
                        globalId,
                        EntitiesFactory.GetEntityName(typeof(REF_FILE_Entity)))
                    .Where(sa => string.IsNullOrWhiteSpace(ownerId) || sa.OWNER_ID == ownerId || (string.IsNullOrWhiteSpace(sa.OWNER_ID) && string.IsNullOrWhiteSpace(sa.SENDER_ID)))
                    .Select(ass => new REF_FILE_Ref(long.Parse(ass.OBJECT_ID.Substring(4))));
        }

        /// <summary>
        /// Same owner filter and ISN parsing as FileRef, for resolutions.
        /// </summary>
        internal IEnumerable<RESOLUTION_Ref> ResolutionRef(string globalId, string ownerId)
        {
            if (string.IsNullOrEmpty(globalId))
                return Enumerable.Empty<RESOLUTION_Ref>();
            return
                FindByGlobal(
                        globalId,
                        EntitiesFactory.GetEntityName(typeof(RESOLUTION_Entity)))
                    .Where(sa => string.IsNullOrWhiteSpace(ownerId) || sa.OWNER_ID == ownerId || (string.IsNullOrWhiteSpace(sa.OWNER_ID) && string.IsNullOrWhiteSpace(sa.SENDER_ID)))
                    .Select(ass => new RESOLUTION_Ref(long.Parse(ass.OBJECT_ID.Substring(4))));
        }

        /// <summary>
        /// Same owner filter and ISN parsing as FileRef, for PRJ_VISA_SIGN rows.
        /// </summary>
        internal IEnumerable<PRJ_VISA_SIGN_Ref> VisaSignRef(string globalId, string ownerId)
        {
            if (string.IsNullOrEmpty(globalId))
                return Enumerable.Empty<PRJ_VISA_SIGN_Ref>();
            return
                FindByGlobal(
                        globalId,
                        EntitiesFactory.GetEntityName(typeof(PRJ_VISA_SIGN_Entity)))
                    .Where(sa => string.IsNullOrWhiteSpace(ownerId) || sa.OWNER_ID == ownerId || (string.IsNullOrWhiteSpace(sa.OWNER_ID) && string.IsNullOrWhiteSpace(sa.SENDER_ID)))
                    .Select(ass => new PRJ_VISA_SIGN_Ref(long.Parse(ass.OBJECT_ID.Substring(4))));
        }

        /// <summary>
        /// When several document cards share the global id, one query over all their ISNs, joined
        /// by "|", picks the card with the earliest INS_DATE. The one-row page means Single sees at
        /// most one card. Returns null when there is no association or no matching card.
        /// </summary>
        internal DOC_RC_Ref DocRef(string globalID)
        {
            if (string.IsNullOrEmpty(globalID))
                return null;
            DOC_RC_Ref res = null;
            var isns = FindByGlobal(globalID, EntitiesFactory.GetEntityName(typeof(DOC_RC_Entity))).Select(ass => ass.OBJECT_ID.Substring(4));
            if (isns.Any())
            {
                var q = new Query<DOC_RC_Entity>();
                q.SA.LoadMode = LoadMode.EnteredOnly;
                q.SetCriterion(d => d.ISN_DOC, string.Join("|", isns));
                q.SA.OrderBy = "INS_DATE ASC";
                q.SA.RecordsPerPage = 1;
                q.SA.StartRowIndex = 0;
                var docs = EntityHelper.Search<DOC_RC_Entity>(q);
                if (docs.Any()) res = (DOC_RC_Ref)docs.Single().Ref;
            }
            return res;
        }

        /// <summary>
        /// Same selection as DocRef for project cards, by ISN_PRJ and earliest INS_DATE.
        /// </summary>
        internal PRJ_RC_Ref PrjRef(string globalID)
        {
            if (string.IsNullOrEmpty(globalID))
                return null;
            PRJ_RC_Ref res = null;
            var isns = FindByGlobal(globalID, EntitiesFactory.GetEntityName(typeof(PRJ_RC_Entity))).Select(ass => ass.OBJECT_ID.Substring(4));
            if (isns.Any())
            {
                var q = new Query<PRJ_RC_Entity>();
                q.SA.LoadMode = LoadMode.EnteredOnly;
                q.SetCriterion(d => d.ISN_PRJ, string.Join("|", isns));
                q.SA.OrderBy = "INS_DATE ASC";
                q.SA.RecordsPerPage = 1;
                q.SA.StartRowIndex = 0;
                var docs = EntityHelper.Search<PRJ_RC_Entity>(q);
                if (docs.Any()) res = (PRJ_RC_Ref)docs.Single().Ref;
            }
            return res;
        }

        /// <summary>
        /// With no owner or sender, every association for the global id is returned.
        /// </summary>
        internal IEnumerable<DOC_RC_Ref> DocumentsRef(string globalID) => DocumentsRef(globalID, null, null);

        /// <summary>
        /// Applies the owner filter and then a sender filter of the same shape. A row with empty
        /// owner and sender passes both, so with ownerID A and senderID B a row (A,C) is dropped
        /// while an (empty,empty) row is kept.
        /// </summary>
        internal IEnumerable<DOC_RC_Ref> DocumentsRef(string globalID, string ownerID, string senderID)
        {
            if (string.IsNullOrEmpty(globalID))
                return Enumerable.Empty<DOC_RC_Ref>();
            return
                FindByGlobal(
                        globalID,
                        EntitiesFactory.GetEntityName(typeof(DOC_RC_Entity)))
                        .Where(sa => string.IsNullOrWhiteSpace(ownerID) || sa.OWNER_ID == ownerID || (string.IsNullOrWhiteSpace(sa.OWNER_ID)&& string.IsNullOrWhiteSpace(sa.SENDER_ID)))
                        .Where(sa => string.IsNullOrWhiteSpace(senderID) || sa.SENDER_ID == senderID || (string.IsNullOrWhiteSpace(sa.OWNER_ID) && string.IsNullOrWhiteSpace(sa.SENDER_ID)))
                    .Select(ass => new DOC_RC_Ref(long.Parse(ass.OBJECT_ID.Substring(4))));
        }

        /// <summary>
        /// Same two filters and ISN parsing as DocumentsRef, for project cards.
        /// </summary>
        internal IEnumerable<PRJ_RC_Ref> ProjectsRef(string globalID, string ownerID, string senderID)
        {
            if (string.IsNullOrEmpty(globalID))
                return Enumerable.Empty<PRJ_RC_Ref>();
            return
                FindByGlobal(
                        globalID,
                        EntitiesFactory.GetEntityName(typeof(PRJ_RC_Entity)))
                    .Where(sa => string.IsNullOrWhiteSpace(ownerID) || sa.OWNER_ID == ownerID || (string.IsNullOrWhiteSpace(sa.OWNER_ID) && string.IsNullOrWhiteSpace(sa.SENDER_ID)))
                    .Where(sa => string.IsNullOrWhiteSpace(senderID) || sa.SENDER_ID == senderID || (string.IsNullOrWhiteSpace(sa.OWNER_ID) && string.IsNullOrWhiteSpace(sa.SENDER_ID)))
                    .Select(ass => new PRJ_RC_Ref(long.Parse(ass.OBJECT_ID.Substring(4))));
        }

        /// <summary>
        /// Загрузить ассоциацию по ссылке.
        /// </summary>
        /// <param name="refa">Ссылка на редактируемую сущность.</param>
        /// <returns>Заполненные свойства сущности.</returns>
        public SEV_ASSOCIATION_Entity Load(EntityBaseRef refa)
        {
            // Uses the value of the reference's first key as the object id, so a long key gets the
            // ISN# prefix in the overload below.
            return Load(refa.GetEntityName(), refa[refa.Keys[0]]);
        }

        /// <summary>
        /// Загрузить ассоциацию по ИД объекта в локальном ВСОД.
        /// </summary>
        /// <param name="objectName">Название таблицы.</param>
        /// <param name="id">Ид объекта.</param>
        /// <returns>Заполненные свойства сущности.</returns>
        public SEV_ASSOCIATION_Entity Load(string objectName, object id)
        {
            string strId = id is long ? "ISN#" + id.ToString() : (string)id;
            // Reads with LoadOptions.Reload, unlike the edit loads used by the write methods.
            return EntityHelper.Load<SEV_ASSOCIATION_Entity>(new SEV_ASSOCIATION_Ref(strId, objectName), LoadOptions.Reload);
        }
    }
}

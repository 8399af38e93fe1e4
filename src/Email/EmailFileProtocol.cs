/*
 * Builds a plain-text change protocol as a tree of Block objects and stores it as a text
 * attachment of a document card or a resolution. One constructor starts a protocol whose root
 * title is an introduction with the send and receive times, then pre-creates the fixed top-level
 * sections for the chosen ProtocolType. The other starts a resolution-version protocol whose whole
 * text is a single root message. Recording methods either overwrite the one message of a fixed
 * top-level section or find or create a titled sub-block under a section and add a deduplicated
 * line to it. ToString sorts the tree by index and renders only non-empty blocks.
 * WriteToProtocolFile either creates the attachment from that text or puts the new text above the
 * text already stored.
 */
using Briraria.Delo.XSD.Email;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Briraria.Delo96.Api.Entities.Helpers;
using Briraria.Delo96.Api;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;
using System.IO;

namespace Briraria.Delo.Sev.Email
{
    /// <summary>
    /// Класс формирует форматированное сообщение о входящем электронном сообщении.
    /// </summary>
    public class EmailFileProtocol
    {
        /// <summary>
        /// Serves both as the DESCRIPTION used to find an existing document protocol file and as
        /// the argument passed to Append_REF_FILE when creating one.
        /// </summary>
        private const string FILENAME = "Протокол регистрации";

        /// <summary>
        /// Корневой блок протокола.
        /// </summary>
        private Block _root;

        /// <summary>
        /// Тип протокола.
        /// </summary>
        private ProtocolType _type;

        /// <summary>
        /// Корневой блок протокола.
        /// </summary>
        public Block Root
        {
            get { return _root; }
        }

        /// <summary>
        /// Тип протокола.
        /// </summary>
        public ProtocolType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// True when at least one top-level section holds a message somewhere in its subtree. The
        /// root's own title and message are not checked, so the introduction alone, or the single
        /// root message set by the resolution-version constructor, leaves this false.
        /// </summary>
        public bool Changed
        {
            get { return _root.Childrens.Any(c => c.IsEmpty == false); }
        }

        /// <summary>
        /// Новый экземпляр класса, если тип протокола обычный.
        /// </summary>
        /// <param name="type">Тип протокола.</param>
        /// <param name="send">Дата отправления сообщения.</param>
        /// <param name="sender">Отправитель.</param>
        /// <param name="receive">Дата получения сообщения.</param>
        /// <param name="info">Дополнительная информация.</param>
        public EmailFileProtocol(ProtocolType type, DateTime send, string sender, DateTime? receive, string info)
        {
            // Becomes the root block's title, so it is printed first but only when some block
            // below or the root itself carries a message.
            StringBuilder intro = new StringBuilder();
            // The dots in this format are literal, so the send time is always written
            // day.month.year hours:minutes:seconds whatever the current culture.
            intro.AppendFormat("Досылка реквизитов документа от {0:dd.MM.yyyy HH:mm:ss}.\r\n", send);

            // Nullable comparison: the receive line is written only when a value was supplied; the
            // boxed DateTime? still formats with the same pattern.
            if (receive != null)
            {
                intro.AppendFormat("Дата получения сообщения {0:dd.MM.yyyy HH:mm:ss}.\r\n", receive);
            }
            if (!String.IsNullOrEmpty(sender))
            {
                intro.AppendFormat("Отправитель сообщения: {0}.\r\n", sender);
            }
            if (!String.IsNullOrEmpty(info))
            {
                intro.AppendFormat("Дополнительная информация: {0}.\r\n", info);
            }
            // _type must be assigned before InitBlocks runs, because InitBlocks chooses the
            // section layout by reading Type.
            _type = type;
            // Index 0 is only the root's own index; the sections created under it use 1 and above.
            _root = new Block(0, intro.ToString(), false);
            InitBlocks();
        }

        /// <summary>
        /// Новый экземпляр класса, если тип протокола резолюция.
        /// </summary>
        /// <param name="author">Автор поручения.</param>
        /// <param name="number">Номер пункта.</param>
        /// <param name="date">Дата поручения.</param>
        /// <param name="isn">Системный номер поручения.</param>
        public EmailFileProtocol(string author, string number, DateTime? date, long isn)
        {
            // Each optional piece ends with ", " and collapses to an empty string when absent, so
            // the pieces can be concatenated directly. For example, no author, number "5", no date
            // and isn 7 give "№ пункта 5, системный номер: 7".
            string auth = String.IsNullOrEmpty(author) ? String.Empty : String.Format("автор: {0}, ", author);
            string num = String.IsNullOrEmpty(number) ? String.Empty : String.Format("№ пункта {0}, ", number);
            // In a .NET custom format an unquoted '/' is the current culture's date separator, so
            // this date is not guaranteed to print with slashes, unlike the quoted form used by
            // PrepareValue.
            string datem = date != null ? String.Format("от {0:dd/MM/yyyy}, ", date) : String.Empty;
            string isnm = String.Format("системный номер: {0}", isn);

            string message = String.Format("Добавлено поручение в новой редакции, т.к. поручение ({0}{1}{2}{3}) – содержит отчет исполнителя и недоступно для редактирования.", auth, num, datem, isnm);

            // This constructor does not call InitBlocks, so the root has no sections and the
            // GetChild-based recording methods find no block to write into.
            _type = ProtocolType.RESOLUTION_VERSION;
            // The root has an empty title, so only its message and a trailing blank line are
            // rendered.
            _root = new Block(0, "", false);
            _root.SetMessage(message);
        }

        /// <summary>
        /// Renders the whole protocol; every ToStream and file write goes through here.
        /// </summary>
        public override string ToString()
        {
            // Sections and sub-blocks are appended in the order they were first used, and
            // Block.ToString prints in list order, so the tree is sorted by Index first. This sort
            // changes the tree in place.
            _root.Sort();
            return _root.ToString();
        }

        /// <summary>
        /// Удаленный, но существующий на поручении исполнитель указанный в паспорте.
        /// </summary>
        /// <param name="organization">Организация исполнителя.</param>
        public void ExecutorDeleted(TaskOrganizationType organization)
        {
            // Collects the person part and the organization part, which are joined with "-" into
            // one line.
            List<string> info = new List<string>();

            // PreparePerson yields Department-Name-Post when Official is present, otherwise just
            // the Name.
            if (organization != null && organization.OfficialPerson != null) { info.Add(PreparePerson(organization.OfficialPerson)); }
            // ShortName is added even when it is null, so for any non-null organization the list
            // is not empty.
            if (organization != null) { info.Add(organization.ShortName); }
            // Only a null organization reaches this return.
            if (!info.Any()) { return; }

            string title = "Не был отредактирован существующий на поручении лог.удаленный исполнитель, указанный в паспорте";
            // Inline, so several deleted executors print on one line separated by ", ".
            Block block = GetBlockOrCreate(3, 11, title, true);
            block.AddMessage(String.Join("-", info));
        }

        /// <summary>
        /// Измените номера и дату документа.
        /// </summary>
        /// <param name="oldNum">Старый номер.</param>
        /// <param name="newNum">Новый номер.</param>
        /// <param name="oldDate">Старая дата.</param>
        /// <param name="newDate">Новая дата.</param>
        public void DocumentNumberChanged(string oldNum, string newNum, DateTime? oldDate, DateTime? newDate)
        {
            // Blank or null numbers become "[ ]" so the before/after text still shows that the
            // value was missing.
            oldNum = PrepareValue(oldNum);
            newNum = PrepareValue(newNum);

            // With the prefix flag the dates read "от dd/MM/yyyy", or "от [ ]" when absent, so
            // each side reads like "N от date".
            string oldDateString = PrepareValue(oldDate, true);
            string newDateString = PrepareValue(newDate, true);

            // Written into the fixed block 1, so that Changed sees it; the message is replaced, not
            // added to, so only the last number change is kept.
            _root.GetChild(1).SetMessage("Номер и дата документа: было «{0} {1}» стало «{2} {3}»", oldNum, oldDateString, newNum, newDateString);
        }

        /// <summary>
        /// Смена автора резолюции.
        /// </summary>
        /// <param name="oldAuthor">Старый автор.</param>
        /// <param name="newAuthor">Новый автор.</param>
        public void AuthorChanged(string oldAuthor, string newAuthor)
        {
            // Sections 1 to 5 in the non-document layout are untitled, so the message itself names
            // what changed.
            string message = "Автор резолюции: было «{0}» стало «{1}»";
            // SetMessage replaces any earlier text, so only the most recent author change is
            // reported.
            Block block = _root.GetChild(1);
            block.SetMessage(message, PrepareValue(oldAuthor), PrepareValue(newAuthor));
        }


        /// <summary>
        /// Смена даты резолюции.
        /// </summary>
        /// <param name="oldDate">Старая дата.</param>
        /// <param name="newDate">Новая дата.</param>
        public void DateChanged(DateTime? oldDate, DateTime? newDate)
        {
            // Dates here use no "от" prefix: a value gives dd/MM/yyyy, null gives "[ ]".
            string message = "Дата резолюции: была «{0}» стала «{1}»";
            // Section 2 holds only the last date change, because SetMessage clears it each time.
            Block block = _root.GetChild(2);
            block.SetMessage(message, PrepareValue(oldDate, false), PrepareValue(newDate, false));
        }


        /// <summary>
        /// Смена номера пункта.
        /// </summary>
        /// <param name="oldNum">Старый номер.</param>
        /// <param name="newNum">Новый номер.</param>
        public void ItemNumberChanged(string oldNum, string newNum)
        {
            // Section 3 is also the parent of the GetBlockOrCreate sub-blocks, which render after
            // this message; SetMessage replaces only section 3's own message.
            string message = "Номер пункта: было «{0}» стало «{1}»";
            Block block = _root.GetChild(3);
            block.SetMessage(message, PrepareValue(oldNum), PrepareValue(newNum));
        }


        /// <summary>
        /// Смена текста резолюции.
        /// </summary>
        /// <param name="oldText">Старый текст.</param>
        /// <param name="newText">Новый текст.</param>
        public void TextChanged(string oldText, string newText)
        {
            // The full old and new texts are embedded as they are, apart from blank values
            // becoming "[ ]".
            string message = "Текст поручения: был «{0}» стал «{1}»";
            Block block = _root.GetChild(4);
            block.SetMessage(message, PrepareValue(oldText), PrepareValue(newText));
        }


        /// <summary>
        ///  Смена плановой даты.
        /// </summary>
        /// <param name="oldDate">Старая дата.</param>
        /// <param name="newDate">Новая дата.</param>
        public void PlanDateChanged(DateTime? oldDate, DateTime? newDate)
        {
            string message = "Плановая дата: была «{0}» стала «{1}»";
            // As with DateChanged, only the latest plan date change survives in section 5.
            Block block = _root.GetChild(5);
            block.SetMessage(message, PrepareValue(oldDate, false), PrepareValue(newDate, false));
        }


        /// <summary>
        /// Добавлены новые поручения.
        /// </summary>
        /// <param name="department">Подразделение автора резолюции.</param>
        public void ResolutionAdded(string department, DateTime? resolutionDate)
        {
            // Gives "Автор резолюции D от dd/MM/yyyy", or the same without the date part when no
            // date is known.
            string resolutionValue = PrepareResolutionValue(department, resolutionDate);

            // Sub-block 3.1 collects every added resolution as a separate line; an identical line
            // added twice is kept once.
            Block block = GetBlockOrCreate(3, 1, "Добавлены поручения:", false);
            block.AddMessage(resolutionValue);
        }

        /// <summary>
        /// Uses the same sub-block 3.1 and title as the department overload, so both kinds of entry
        /// can appear together.
        /// </summary>
        public void ResolutionAdded(string itemNumber)
        {
            // The item number is formatted here, before AddMessage, so a null itemNumber prints as
            // an empty string after "№ пункта ".
            string resolutionValue = string.Format("№ пункта {0}", itemNumber);
            Block block = GetBlockOrCreate(3, 1, "Добавлены поручения:", false);
            block.AddMessage(resolutionValue);
        }

        /// <summary>
        /// Добавлены отредактированные поручения.
        /// </summary>
        public void ResolutionChanged(string department, DateTime? resolutionDate)
        {
            // Same value format as ResolutionAdded, placed in sub-block 3.2.
            string resolutionValue = PrepareResolutionValue(department, resolutionDate);

            Block block = GetBlockOrCreate(3, 2, "Отредактированы поручения:", false);
            block.AddMessage(resolutionValue);
        }
        /// <summary>
        /// Добавлены отредактированные поручения.
        /// </summary>
        public void ResolutionChanged(string itemNumber)
        {
            // The item number goes through String.Format before deduplication, so repeated edits
            // of one item give a single line.
            Block block = GetBlockOrCreate(3, 2, "Отредактированы поручения:", false);
            block.AddMessage(string.Format("№ пункта {0}", itemNumber));
        }


        /// <summary>
        /// Добавлены новые редакции поручений.
        /// </summary>
        /// <param name="department">Подразделение автора резолюции.</param>
        public void ResolutionVersionAdded(string department, DateTime? resolutionDate)
        {
            // Sub-block 3.3 lists resolutions that were re-created as new versions rather than
            // edited.
            string resolutionValue = PrepareResolutionValue(department, resolutionDate);
            string title = "Добавлены новые редакции поручений, недоступных для редактирования:";

            Block block = GetBlockOrCreate(3, 3, title, false);
            block.AddMessage(resolutionValue);
        }
        /// <summary>
        /// Добавлены новые редакции поручений.
        /// </summary>
        /// <param name="itemNumber">Номер пункта.</param>
        public void ResolutionVersionAdded(string itemNumber)
        {
            // Shares sub-block 3.3 and its title with the department overload.
            string title = "Добавлены новые редакции поручений, недоступных для редактирования:";

            Block block = GetBlockOrCreate(3, 3, title, false);
            block.AddMessage(string.Format("№ пункта {0}", itemNumber));
        }


        /// <summary>
        /// Не найдены ДЛ, указанные в резолюции, в справочнике подразделений.
        /// </summary>
        /// <param name="persons">Перечень ДЛ резолюции.</param>
        public void DepartmentNotFound(List<OfficialPersonType> persons)
        {
            // The block is created even if no person passes the filter below; an empty block is
            // neither printed nor counted by Changed.
            Block block = GetBlockOrCreate(3, 4, "Не найдены ДЛ в справочнике подразделений:", true);
            // Persons without a name are skipped entirely, even when they have an Official with a
            // department or post.
            foreach (OfficialPersonType person in persons.Where(p => String.IsNullOrEmpty(p.Name) == false))
            {
                block.AddMessage(PreparePerson(person));
            }
        }

        /// <summary>
        /// Не найдены организации, указанные в резолюции, в справочнике организаций.
        /// </summary>
        /// <param name="organization">Организация.</param>
        public void OrganizationNotFound(string organization)
        {
            // Uses the single-argument AddMessage, so braces in the organization name are stored
            // literally and never reach String.Format.
            Block block = GetBlockOrCreate(3, 5, "Не найдены организации в справочнике организаций:", true);
            block.AddMessage(organization);
        }


        /// <summary>
        /// Не найдены представители организаций, указанные в резолюции, в справочнике организаций.
        /// </summary>
        /// <param name="organization">Организация.</param>
        /// <param name="contact">Контакт.</param>
        public void ContactNotFound(string organization, OfficialPersonType contact)
        {
            // The person part is Department-Name-Post when Official is present, so a line reads
            // like "Dept-Name-Post-Organization".
            Block block = GetBlockOrCreate(3, 6, "Не найдены представители организаций в справочнике организаций:", true);
            block.AddMessage("{0}-{1}", PreparePerson(contact), organization);
        }


        /// <summary>
        /// Добавлены внешние исполнители.
        /// </summary>
        /// <param name="organization">Организация исполнителя.</param>
        /// <param name="deparment">Подразделение автора резолюции.</param>
        public void ExternalExecutor(string organization, string deparment, DateTime? resolutionDate)
        {
            // Every call shares sub-block 3.7, and GetBlockOrCreate sets the title only when it
            // creates the block, so the title keeps the organization from the first call. Later
            // organizations only add their lines beneath it.
            string title = String.Format("Добавлен внешний исполнитель поручения «{0}»", organization);
            // Note the value names the resolution author, not the external organization.
            string value = PrepareResolutionValue(deparment, resolutionDate);


            Block block = GetBlockOrCreate(3, 7, title, false);
            block.AddMessage(value);
        }
        /// <summary>
        /// Добавлены внешние исполнители.
        /// </summary>
        /// <param name="organization">Организация исполнителя.</param>
        /// <param name="itemNumber">Номер пункта.</param>
        public void ExternalExecutor(string organization, string itemNumber)
        {
            // This title ends with a colon, unlike the other overload; whichever overload creates
            // sub-block 3.7 first decides which text is shown.
            string title = String.Format("Добавлен внешний исполнитель поручения «{0}»:", organization);
            Block block = GetBlockOrCreate(3, 7, title, false);
            block.AddMessage(string.Format("№ пункта {0}", itemNumber));
        }

        /// <summary>
        /// Резолюция в заголовке поручений.
        /// </summary>
        /// <param name="department">Подразделение автора резолюции.</param>
        /// <param name="date">Дата.</param>
        /// <returns></returns>
        private string PrepareResolutionValue(string department, DateTime? date)
        {
            // Initial value is always overwritten by one of the two branches below.
            string result = String.Empty;
            if (date != null)
            {
                // A null department leaves a double space, since String.Format inserts an empty
                // string for a null argument.
                result = String.Format("Автор резолюции {0} {1}", department, PrepareValue(date, true));
            }
            else
            {
                result = String.Format("Автор резолюции {0}", department);
            }
            return result;
        }


        /// <summary>
        /// Добавленные фигуранты или фигуранты дубликаты.
        /// </summary>
        /// <param name="department">Подразделение или организация.</param>
        /// <param name="isCB">Добавить организацию.</param>
        public void DocumentWhoAdded(string department, bool isCB = false)
        {
            // isCB chooses the title only on first creation of sub-block 4.1; a later call with
            // the other flag value adds to the block under the existing title.
            Block block = GetBlockOrCreate(4, 1, isCB ? "Добавлены фигуранты из новой организации:" : "Добавлены ДЛ из справочника подразделений:", true);
            block.AddMessage(department);
        }
        /// <summary>
        /// Same first-call-wins title rule as DocumentWhoAdded, here for sub-block 4.2.
        /// </summary>
        public void DocumentWhoNotAdded(string department, bool isCB = false)
        {
            Block block = GetBlockOrCreate(4, 2, isCB ? "Найдены, но не добавлены по причине присутствия организации фигуранта в карточке:" 
                                                        : "Найдены, но не добавлены по причине дублирования ДЛ в справочнике подразделений", true);
            block.AddMessage(department);
        }
        /// <summary>
        /// Both DocumentWhoNotFound overloads write into sub-block 4.3 under the same title, one
        /// from a person record and one from ready text.
        /// </summary>
        public void DocumentWhoNotFound(OfficialPersonType person)
        {
            Block block = GetBlockOrCreate(4, 3, "Не найдены ДЛ в справочнике подразделений:", true);
            block.AddMessage(PreparePerson(person));
        }

        /// <summary>
        /// Ready text is added as it is, with duplicates against lines from the other overload
        /// dropped.
        /// </summary>
        public void DocumentWhoNotFound(string department)
        {
            Block block = GetBlockOrCreate(4, 3, "Не найдены ДЛ в справочнике подразделений:", true);
            block.AddMessage(department);
        }


        /// <summary>
        /// Добавлена подпись резолюции.
        /// </summary>
        public void SignAdded()
        {
            // Signature additions and changes share section 7, so whichever of SignAdded or
            // SignChanged is called last decides the text.
            Block block = _root.GetChild(7);
            block.SetMessage("Добавлена подпись резолюции");
        }


        /// <summary>
        /// Изменена подпись резолюции.
        /// </summary>
        public void SignChanged()
        {
            // Overwrites any "added" message, because SetMessage clears section 7 first.
            Block block = _root.GetChild(7);
            block.SetMessage("Изменена подпись резолюции");
        }


        /// <summary>
        /// Добавлены исполнители.
        /// </summary>
        /// <param name="department">Подразделение.</param>
        /// <param name="main">Флаг - ответственный исполнитель.</param>
        public void ExecutorAdded(string department, bool main)
        {
            // Sub-blocks 6.x sit under the "Список исполнителей:" section of the non-document
            // layout.
            Block block = GetBlockOrCreate(6, 1, "Добавлены:", true);
            // The " (отв.)" mark is part of the deduplicated text, so one department added once as
            // main and once not gives two entries.
            string value = main ? department + " (отв.)" : department;
            block.AddMessage(value);
        }


        /// <summary>
        /// Удалены исполнители.
        /// </summary>
        /// <param name="department">Подразделение.</param>
        /// <param name="main">Флаг - ответственный исполнитель.</param>
        public void ExecutorRemoved(string department, bool main)
        {
            // Mirrors ExecutorAdded in sub-block 6.2.
            Block block = GetBlockOrCreate(6, 2, "Удалены:", true);
            string value = main ? department + " (отв.)" : department;
            block.AddMessage(value);
        }


        /// <summary>
        /// Найдены исполнители, которые не были удалены.
        /// </summary>
        /// <param name="department">Подразделение.</param>
        /// <param name="main">Флаг - ответственный исполнитель.</param>
        /// <param name="reportDate">Дата отчета.</param>
        public void ExecutorNotRemoved(string department, bool main, DateTime reportDate)
        {
            // Lists executors kept because they already have a report; the date uses the
            // culture-dependent '/' separator.
            Block block = GetBlockOrCreate(6, 3, "Не удалены (есть отчет исполнителя):", true);
            // The " (отв.)" mark is appended before the report text, giving "Dept (отв.) отчет об
            // исполнении от date".
            department = main ? department + " (отв.)" : department;
            string message = String.Format("{0} отчет об исполнении от {1:dd/MM/yyyy}", department, reportDate);
            block.AddMessage(message);
        }

        /// <summary>
        /// Изменен перечень ответственных исполнителей.
        /// </summary>
        /// <param name="oldReplyExecutors">Прежний перечень ответственных исполнителей.</param>
        /// <param name="newReplyExecutors">Новый перечень ответственных исполнителей.</param>
        public void ReplyExecutorsChanged(string oldReplyExecutors, string newReplyExecutors)
        {
            // Ordinal string equality: identical lists, or both null, record nothing.
            if(oldReplyExecutors == newReplyExecutors)
            {
                return;
            }

            // The literal braces are safe because the single-argument SetMessage below does not
            // call String.Format. For example, "A" and "B" give "Было {A}, стало {B}".
            string message = $"Было {"{" + oldReplyExecutors + "}"}, стало {"{" + newReplyExecutors + "}"}";
            Block block = GetBlockOrCreate(6, 4, "Изменен перечень ответственных исполнителей:", true);
            // SetMessage keeps only the latest change of the list in sub-block 6.4.
            block.SetMessage(message);
        }


        /// <summary>
        /// Не добавлены исполнители, так как присутствуют на поручении.
        /// </summary>
        /// <param name="dublicates">Список дубликатов.</param>
        public void RepeatedExecutor(List<OfficialPersonType> dublicates)
        {
            // Inline block: all skipped duplicates print on one line separated by ", ".
            Block block = GetBlockOrCreate(6, 5, "Не добавлены повторно исполнители в списки исполнителей поручений:", true);
            foreach (OfficialPersonType dublicate in dublicates)
            {
                string value = String.Empty;
                // Without Official only the Name is used, even when it is empty.
                if (dublicate.Official == null)
                {
                    value = dublicate.Name;
                }
                else
                {
                    // A blank name falls back to the post, and a person with neither is skipped.
                    if (String.IsNullOrWhiteSpace(dublicate.Name))
                    {
                        if (String.IsNullOrWhiteSpace(dublicate.Official.Post))
                        {
                            continue;
                        }
                        value = dublicate.Official.Post;
                    }
                    else
                    {
                        value = dublicate.Name;
                    }
                    // For example, a blank name, post "P" and department "D" give "P-D".
                    if (!String.IsNullOrWhiteSpace(dublicate.Official.Department))
                    {
                        value += "-" + dublicate.Official.Department;
                    }
                }
                block.AddMessage(value);
            }
        }


        /// <summary>
        /// Добавленные файлы/версии.
        /// </summary>
        /// <param name="filename">Имя файла.</param>
        /// <param name="eds">Признак ЭДС.</param>
        public void FileAdded(string filename, bool eds)
        {
            // Sub-block 2.1 lies under the "Файлы РК" section of the document layout.
            Block block = GetBlockOrCreate(2, 1, "Добавлены файлы:", false);
            // The mark is added before deduplication, so the same name with and without it gives
            // two lines.
            if (eds) { filename += " (ЭП)"; }
            block.AddMessage(filename);
        }
        /// <summary>
        /// Same suffix rule as FileAdded, in sub-block 2.2.
        /// </summary>
        public void FileVersionAdded(string filename, bool eds)
        {
            Block block = GetBlockOrCreate(2, 2, "Добавлены новые версии файлов:", false);
            if (eds) { filename += " (ЭП)"; }
            block.AddMessage(filename);
        }

        /// <summary>
        /// The grif name goes into the title, which is fixed by the first call, so later calls with
        /// another grif still list under the first grif's title.
        /// </summary>
        public void FileSecure(string secure, string filename)
        {
            string title = String.Format("В том числе файлы (новые версии файлов) с логически удаленным грифом доступа «{0}»:", secure);
            Block block = GetBlockOrCreate(2, 3, title, true);
            block.AddMessage(filename);
        }

        /// <summary>
        /// The caller supplies the placement; parentIndex must be a section that InitBlocks created
        /// for the current Type.
        /// </summary>
        public void FileExtension(int parentIndex, int childIndex, string filename)
        {
            Block block = GetBlockOrCreate(parentIndex, childIndex, "Не добавлены новые файлы (ограничение по расширению файлов):", true);
            block.AddMessage(filename);
        }
        /// <summary>
        /// Same rules as FileExtension; reusing another method's index pair would keep that block's
        /// title.
        /// </summary>
        public void FileSize(int parentIndex, int childIndex, string filename)
        {
            Block block = GetBlockOrCreate(parentIndex, childIndex, "Не добавлены новые файлы (ограничение по максимальному размеру):", true);
            block.AddMessage(filename);
        }
        /// <summary>
        /// Same placement rules as FileExtension and FileSize.
        /// </summary>
        public void FileConfidentional(int parentIndex, int childIndex, string filename)
        {
            Block block = GetBlockOrCreate(parentIndex, childIndex, "Не выполнена досылка файлов с ограничительным грифом доступа в РК с неограничительным грифом доступа:", true);
            block.AddMessage(filename);
        }


        /// <summary>
        /// Инициализация обязательных блоков в протоколе
        /// </summary>
        private void InitBlocks()
        {
            // Pre-creates the top-level sections so that the fixed-index methods can use GetChild
            // directly. Sections that stay empty are skipped at render time, so their titles only
            // appear when something was recorded under them.
            if (Type == ProtocolType.DOCUMENT)
            {
                _root.AddBlock(index: 1, title: "№ документа у корреспондента", inline: false);
                _root.AddBlock(index: 2, title: "Файлы РК", inline: false);
                _root.AddBlock(index: 3, title: "Поручения РК", inline: false);
                _root.AddBlock(index: 4, title: "Кому", inline: false);
            }
            else
            {
                // Sections 1 to 5 carry no heading because each holds a single self-describing
                // message set by AuthorChanged, DateChanged, ItemNumberChanged, TextChanged or
                // PlanDateChanged.
                _root.AddBlock(index: 1, title: string.Empty, inline: false);
                _root.AddBlock(index: 2, title: string.Empty, inline: false);
                _root.AddBlock(index: 3, title: string.Empty, inline: false);
                _root.AddBlock(index: 4, title: string.Empty, inline: false);
                _root.AddBlock(index: 5, title: string.Empty, inline: false);
                _root.AddBlock(index: 6, title: "Список исполнителей:", inline: false);
                _root.AddBlock(index: 7, title: "Подпись резолюции:", inline: false);
                _root.AddBlock(index: 8, title: "Файлы поручения:", inline: false);
            }
        }

        /// <summary>
        /// Получение существующего блока сообщений протокола или создание нового.
        /// </summary>
        /// <param name="indexParent">Родительский индекс блока.</param>
        /// <param name="indexChild">Дочерний индекс блока.</param>
        /// <param name="title">Заголовок блока.</param>
        /// <param name="inline">Признак обьединения сообщения в одну строку.</param>
        private Block GetBlockOrCreate(int indexParent, int indexChild, string title, bool inline)
        {
            // The parent is dereferenced without a check, so indexParent must match a section that
            // exists for this protocol's layout.
            Block parent = _root.GetChild(indexParent);
            // When the child exists, its current title and inline flag are kept and the arguments
            // are ignored.
            Block block = parent.GetChild(indexChild);
            if (block == null)
            {
                block = parent.AddBlock(indexChild, title, inline);
            }
            return block;
        }

        /// <summary>
        /// Подготовка значения для протокола.
        /// </summary>
        /// <param name="value">Значение.</param>
        private string PrepareValue(string value)
        {
            // Whitespace-only text is also treated as missing and shown as "[ ]".
            if (String.IsNullOrWhiteSpace(value))
            {
                return "[ ]";
            }
            return value;
        }

        private string PreparePerson(OfficialPersonType officialPerson)
        {
            string ret = officialPerson.Name;
            if (officialPerson.Official != null)
            {
                List<string> keyInfo = new List<string>()
                {
                    officialPerson.Official.Department,
                    officialPerson.Name,
                    officialPerson.Official.Post

                };
                // Null and empty parts are dropped before joining, so a person without a post
                // renders "Dept-Name". A null Name with no Official returns null.
                ret = String.Join("-", keyInfo.Where(part => (part != null) && (part != string.Empty))); 
            }

            return ret;
        }

        /// <summary>
        /// Подготовка значения даты для протокола.
        /// </summary>
        /// <param name="date">Значение.</param>
        /// <param name="prefix">Добавить префикс "от".</param>
        private string PrepareValue(DateTime? date, bool prefix)
        {
            // The quoted '/' forces literal slashes, so the output is dd/MM/yyyy regardless of
            // culture.
            if (date != null)
            {
                if (!prefix)
                {
                    return ((DateTime)date).ToString("dd'/'MM'/'yyyy");
                }
                else
                {
                    return ((DateTime)date).ToString("от dd'/'MM'/'yyyy");
                }
            }
            else
            {
                if (!prefix)
                {
                    return "[ ]";
                }
                else
                {
                    return "от [ ]";
                }
            }
        }

        /// <summary>
        /// Метод добавляет в файл протокола, сформированное сообщение
        /// </summary>
        /// <param name="helper">хелпер документа</param>
        public void WriteToProtocolFile(DOC_RC_Helper helper)
        {
            // Only document protocols may be written to a document card; any other combination
            // throws.
            if (helper == null || helper.DocRc == null || Type != ProtocolType.DOCUMENT) { throw new Exception("Запись в файл протокола документа невозможна."); }

            // The existing file must match the description, have a ".txt" name and not be marked
            // deleted, which is the same shape the creation branch produces.
            REF_FILE_Entity protocolFile = helper.DocRc.REF_FILE_List.FirstOrDefault(file => file.DESCRIPTION == FILENAME && file.NAME.EndsWith(".txt") && file._State != EntityStateEnum.Deleted);
            if (protocolFile == null)
            {
                // For a new file, the whole current protocol becomes the initial content.
                protocolFile = helper.Append_REF_FILE(FILENAME);
                // The protocol file is hidden, not signed and excluded from sending.
                protocolFile.IS_HIDDEN = 1;
                protocolFile.APPLY_EDS = 0;
                protocolFile.SEND_ENABLED = 0;
                // ".txt" is appended to whatever name Append_REF_FILE assigned, which is what the
                // EndsWith check matches on the next run.
                protocolFile.NAME = protocolFile.NAME + ".txt";
                // ToStream calls ToString, which sorts the tree before rendering.
                RefFileHelper.SetContents(dbRef: protocolFile, stream: ToStream());

                // Applied only on creation; an existing file only has its content replaced.
                helper.ApplyDefaultRefFileRules(protocolFile);
            }
            else
            {
                // Repeated writes stack entries, newest first.
                AppendProtocolMessages(protocolFile);
            }
        }

        /// <summary>
        /// Метод добавляет файл протокола с сообщением, что было выполнено автоматическое редактирование поручения
        /// </summary>
        /// <param name="helper">Хэлпер поручения, куда нужно добавить файл</param>
        public void WriteToProtocolFile(RESOLUTION_Helper helper)
        {
            // The reverse check: only non-document protocols may be written to a resolution.
            if (helper == null || helper.Res == null || Type == ProtocolType.DOCUMENT) { throw new Exception("Запись в файл протокола поручения невозможна."); }

            // Unlike the document branch, the match uses only the description and deleted state,
            // with no ".txt" name check.
            REF_FILE_Entity protocolFile = helper.Res.REF_FILE_List.FirstOrDefault(file => file.DESCRIPTION == "Протокол автоматического редактирования" && file._State != EntityStateEnum.Deleted);
            if (protocolFile == null)
            {
                // The description used here must equal the one in the lookup above, or each write
                // would create another file.
                protocolFile = helper.Append_REF_FILE("Протокол автоматического редактирования");
                protocolFile.SEND_ENABLED = 0;
                protocolFile.NAME = protocolFile.NAME + ".txt";
                // Unlike the document file, no hidden or signature flags are set here.
                RefFileHelper.SetContents(dbRef: protocolFile, stream: ToStream());
            }
            else
            {
                // Same newest-first stacking as for document protocols.
                AppendProtocolMessages(protocolFile);
            }
        }

        private void AppendProtocolMessages(REF_FILE_Entity protocolFile)
        {
            // The stored content is read fully into memory before it is replaced.
            using (MemoryStream fileStreem = new MemoryStream())
            {
                RefFileHelper.GetContents(protocolFile, fileStreem);

                // Rewinds so ReadToEnd starts at the beginning rather than wherever GetContents
                // left the position.
                fileStreem.Position = 0;
                // StreamReader defaults to UTF-8 and drops a byte order mark, so a mark written by
                // ToStream is not carried into the text.
                TextReader reader = new StreamReader(fileStreem);
                string oldProtocolContent = reader.ReadToEnd();

                // New text goes first, then a blank line, then the earlier content, so the file
                // reads newest to oldest.
                StringBuilder sb = new StringBuilder(ToString() + Environment.NewLine);
                // AppendLine adds one more line break after the old content on every write.
                sb.AppendLine(oldProtocolContent);

                // The rebuilt text is written back as a whole, replacing the file content.
                Stream content = ToStream(sb.ToString());
                RefFileHelper.SetContents(protocolFile, content);
            }
        }

        /// <summary>
        /// Конвертация протокола для загрузки в файл.
        /// </summary>
        public Stream ToStream()
        {
            // Renders via ToString, which sorts the tree first.
            return ToStream(ToString());
        }

        /// <summary>
        /// Конвертация протокола для загрузки в файл.
        /// </summary>
        public Stream ToStream(string content)
        {
            // The caller owns the returned stream.
            Stream result = new MemoryStream();
            // Encoding.UTF8 makes the writer emit a byte order mark at the start of the stream.
            StreamWriter writer = new StreamWriter(result, Encoding.UTF8);
            writer.Write(content);
            // Flush pushes the buffered text into the MemoryStream; the writer is not disposed,
            // which would also close the stream being returned.
            writer.Flush();
            // Rewinds so the consumer reads from the first byte.
            result.Position = 0;
            return result;
        }
    }
}

/*
 * Builds a sectioned text protocol of what a document or resolution update changed and what it
 * failed to find, then writes that text into an attachment of the card. A constructor fixes the
 * protocol type and creates the top-level sections. The recording methods then add messages to
 * those sections, or to subsections that GetDataOrCreate creates on first use. WriteToProtocolFile
 * sorts the tree, renders it, and either creates the attachment or puts the new text in front of
 * the existing content. The message tree in _data is the only state these methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Briraria.Delo.Common;
using Briraria.Delo.XSD;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.Entities.Helpers;

namespace Briraria.Delo.Sev.Service
{
	public class SevProtocolFile
	{
		/// <summary>
		/// Passed to Append_REF_FILE when a new document protocol is created, and matched against
		/// DESCRIPTION to find an existing one. The .txt extension is added to NAME separately.
		/// </summary>
		private const string FILENAME = "Протокол регистрации";

		/// <summary>
		/// Decides which sections the first constructor creates and which WriteToProtocolFile
		/// overload accepts the protocol: DOC only for document cards, any other value only for
		/// resolutions.
		/// </summary>
		private SevProtocolFileType _type;

		/// <summary>
		/// Root of the message tree. Its children are the top-level sections keyed by Index, and
		/// each section may hold subsections created lazily.
		/// </summary>
		private SevProtocolFileData _data;

		/// <summary>
		/// True once any top-level section has a message or a non-empty subsection; the root's own
		/// messages (the new-version notice) are not counted here.
		/// </summary>
		public bool Changed => _data.Childs.Any((SevProtocolFileData c) => !c.IsEmpty);

		/// <summary>
		/// A null receive, or an empty sender or info, drops that header line. The send line is
		/// always written.
		/// </summary>
		public SevProtocolFile(SevProtocolFileType type, DateTime send, string sender, DateTime? receive, string info)
		{
			_type = type;
			StringBuilder stringBuilder = new StringBuilder();
			// Each header line ends in an explicit CRLF, so the AppendLine after the title in
			// ToString adds a blank line under the header.
			stringBuilder.AppendFormat("Досылка реквизитов документа от {0:dd.MM.yyyy HH:mm:ss}.\r\n", send);
			if (receive.HasValue)
			{
				stringBuilder.AppendFormat("Дата получения сообщения {0:dd.MM.yyyy HH:mm:ss}.\r\n", receive);
			}
			if (!string.IsNullOrEmpty(sender))
			{
				stringBuilder.AppendFormat("Отправитель сообщения: {0}.\r\n", sender);
			}
			if (!string.IsNullOrEmpty(info))
			{
				stringBuilder.AppendFormat("Дополнительная информация: {0}.\r\n", info);
			}
			_data = new SevProtocolFileData(null);
			_data.Title = stringBuilder.ToString();
			// DOC protocols get five titled sections. Every other type gets five untitled field
			// sections followed by executors, signature and resolution files, so the same index
			// means different things depending on the type.
			if (_type == SevProtocolFileType.DOC)
			{
				_data.AppendChild(1, "№ документа у корреспондента", false);
				_data.AppendChild(2, "Файлы РК", false);
				_data.AppendChild(3, "Поручения РК", false);
				_data.AppendChild(4, "Кому", false);
				_data.AppendChild(5, "Рубрики", false);
			}
			else
			{
				// These sections print their messages with no heading, because ToString skips an
				// empty Title.
				_data.AppendChild(1, string.Empty, false);
				_data.AppendChild(2, string.Empty, false);
				_data.AppendChild(3, string.Empty, false);
				_data.AppendChild(4, string.Empty, false);
				_data.AppendChild(5, string.Empty, false);
				_data.AppendChild(6, "Список исполнителей:", false);
				_data.AppendChild(7, "Подпись резолюции:", false);
				_data.AppendChild(8, "Файлы поручения:", false);
			}
		}

		/// <summary>
		/// Creates a RES_VERSION protocol with no sections and a single root message, so Changed
		/// stays false even though the rendered text is not empty. An empty author or number and a
		/// null date are left out of the parenthesised part; the system number is always shown,
		/// e.g. author A, number 2, no date and isn 15 give "автор: A, № пункта 2, системный номер:
		/// 15".
		/// </summary>
		public SevProtocolFile(string author, string number, DateTime? date, long isn)
		{
			string authorPart = string.IsNullOrEmpty(author) ? string.Empty : $"автор: {author}, ";
			string numberPart = string.IsNullOrEmpty(number) ? string.Empty : $"№ пункта {number}, ";
			string datePart = date.HasValue ? $"от {date.Value:dd/MM/yyyy}, " : string.Empty;
			string isnPart = $"системный номер: {isn}";
			string message = $"Добавлено поручение в новой редакции, т.к. поручение ({authorPart}{numberPart}{datePart}{isnPart}) – содержит отчет исполнителя и недоступно для редактирования.";
			_type = SevProtocolFileType.RES_VERSION;
			_data = new SevProtocolFileData(null);
			_data.Messages.Add(message);
		}

		/// <summary>
		/// Written to section 1, the correspondent-number section, so that Changed sees it.
		/// </summary>
		public void DocumentNumberChanged(string oldNum, string newNum, DateTime? oldDate, DateTime? newDate)
		{
			// Blank numbers become "[ ]" and missing dates become "от [ ]", so a cleared value
			// still shows up as a change.
			oldNum = PrepareValue(oldNum);
			newNum = PrepareValue(newNum);
			string oldDateText = PrepareValue(oldDate, prefix: true);
			string newDateText = PrepareValue(newDate, prefix: true);
			// Requires section 1 to exist; First throws otherwise, as it would on a protocol from
			// the RES_VERSION constructor, which creates no sections.
			_data.Childs.First((SevProtocolFileData c) => c.Index == 1).Messages.Add($"Номер и дата документа: было «{oldNum} {oldDateText}» стало «{newNum} {newDateText}»");
		}

		public void AuthorChanged(string oldAuthor, string newAuthor)
		{
			string format = "Автор резолюции: было «{0}» стало «{1}»";
			// For a resolution protocol, section 1 is the untitled author field; for a DOC
			// protocol the same index is the correspondent-number section.
			SevProtocolFileData section = _data.Childs.FirstOrDefault((SevProtocolFileData c) => c.Index == 1);
			section.Messages.Add(string.Format(format, PrepareValue(oldAuthor), PrepareValue(newAuthor)));
		}

		public void DateChanged(DateTime? oldDate, DateTime? newDate)
		{
			string format = "Дата резолюции: была «{0}» стала «{1}»";
			SevProtocolFileData section = _data.Childs.FirstOrDefault((SevProtocolFileData c) => c.Index == 2);
			// Dates print as dd/MM/yyyy without the "от" prefix, and a null date prints as "[ ]".
			section.Messages.Add(string.Format(format, PrepareValue(oldDate, prefix: false), PrepareValue(newDate, prefix: false)));
		}

		public void ItemNumberChanged(string oldNum, string newNum)
		{
			string format = "Номер пункта: было «{0}» стало «{1}»";
			SevProtocolFileData section = _data.Childs.FirstOrDefault((SevProtocolFileData c) => c.Index == 3);
			section.Messages.Add(string.Format(format, PrepareValue(oldNum), PrepareValue(newNum)));
		}

		public void TextChanged(string oldText, string newText)
		{
			string format = "Текст поручения: был «{0}» стал «{1}»";
			SevProtocolFileData section = _data.Childs.FirstOrDefault((SevProtocolFileData c) => c.Index == 4);
			section.Messages.Add(string.Format(format, PrepareValue(oldText), PrepareValue(newText)));
		}

		public void PlanDateChanged(DateTime? oldDate, DateTime? newDate)
		{
			string format = "Плановая дата: была «{0}» стала «{1}»";
			SevProtocolFileData section = _data.Childs.FirstOrDefault((SevProtocolFileData c) => c.Index == 5);
			section.Messages.Add(string.Format(format, PrepareValue(oldDate, prefix: false), PrepareValue(newDate, prefix: false)));
		}

		/// <summary>
		/// Addressee results go into subsections 1 to 3 of section 4 as comma-joined lists. Only
		/// the first call fixes the subsection title, so a later call with a different isCB value
		/// still adds to the title chosen first.
		/// </summary>
		public void DocumentWhoAdded(string department, bool isCB = false)
		{
			SevProtocolFileData subsection = GetDataOrCreate(4, 1, isCB ? "Добавлены фигуранты из новой организации:" : "Добавлены ДЛ из справочника подразделений:", inline: true);
			subsection.Messages.Add(department);
		}

		public void DocumentWhoNotAdded(string department, bool isCB = false)
		{
			SevProtocolFileData subsection = GetDataOrCreate(4, 2, isCB ? "Найдены, но не добавлены по причине присутствия организации фигуранта в карточке:" : "Найдены, но не добавлены по причине дублирования ДЛ в справочнике подразделений", inline: true);
			subsection.Messages.Add(department);
		}

		public void DocumentWhoNotFound(OfficialPerson person)
		{
			SevProtocolFileData subsection = GetDataOrCreate(4, 3, "Не найдены ДЛ в справочнике подразделений:", inline: true);
			subsection.Messages.Add(PreparePerson(person));
		}

		public void DocumentWhoNotFound(string department)
		{
			SevProtocolFileData subsection = GetDataOrCreate(4, 3, "Не найдены ДЛ в справочнике подразделений:", inline: true);
			subsection.Messages.Add(department);
		}

		/// <summary>
		/// Added, edited and new-version resolutions are listed one per line in section 3, while
		/// lookup failures in the same section are comma-joined.
		/// </summary>
		public void ResolutionAdded(string department, DateTime? resolutionDate)
		{
			string item = PrepareResolutionValue(department, resolutionDate);
			SevProtocolFileData subsection = GetDataOrCreate(3, 1, "Добавлены поручения:", inline: false);
			subsection.Messages.Add(item);
		}

		public void ResolutionAdded(string itemNumber)
		{
			// The item-number overloads put "№ пункта N" into the same subsection that the
			// department overloads use.
			string item = $"№ пункта {itemNumber}";
			SevProtocolFileData subsection = GetDataOrCreate(3, 1, "Добавлены поручения:", inline: false);
			subsection.Messages.Add(item);
		}

		public void ResolutionChanged(string department, DateTime? resolutionDate)
		{
			string item = PrepareResolutionValue(department, resolutionDate);
			SevProtocolFileData subsection = GetDataOrCreate(3, 2, "Отредактированы поручения:", inline: false);
			subsection.Messages.Add(item);
		}

		public void ResolutionChanged(string itemNumber)
		{
			SevProtocolFileData subsection = GetDataOrCreate(3, 2, "Отредактированы поручения:", inline: false);
			subsection.Messages.Add($"№ пункта {itemNumber}");
		}

		public void ResolutionVersionAdded(string department, DateTime? resolutionDate)
		{
			string item = PrepareResolutionValue(department, resolutionDate);
			SevProtocolFileData subsection = GetDataOrCreate(3, 3, "Добавлены новые редакции поручений, недоступных для редактирования:", inline: false);
			subsection.Messages.Add(item);
		}

		public void ResolutionVersionAdded(string itemNumber)
		{
			SevProtocolFileData subsection = GetDataOrCreate(3, 3, "Добавлены новые редакции поручений, недоступных для редактирования:", inline: false);
			subsection.Messages.Add($"№ пункта {itemNumber}");
		}

		public void DepartmentNotFound(OfficialPerson person)
		{
			SevProtocolFileData subsection = GetDataOrCreate(3, 4, "Не найдены ДЛ в справочнике подразделений:", inline: true);
			subsection.Messages.Add(PreparePerson(person));
		}

		public void OrganizationNotFound(Organization organization)
		{
			SevProtocolFileData subsection = GetDataOrCreate(3, 5, "Не найдены организации в справочнике организаций:", inline: true);
			subsection.Messages.Add(organization.ShortName);
		}

		public void ContactNotFound(Organization organization, OfficialPerson person)
		{
			SevProtocolFileData subsection = GetDataOrCreate(3, 6, "Не найдены представители организаций в справочнике организаций:", inline: true);
			subsection.Messages.Add($"{PreparePerson(person)}-{organization.ShortName}");
		}

		/// <summary>
		/// The organization appears only in the title of the shared subsection 7, so executors
		/// recorded after the first one are listed under the first organization's title.
		/// </summary>
		public void ExternalExecutor(string organization, string deparment, DateTime? resolutionDate)
		{
			string title = $"Добавлен внешний исполнитель поручения «{organization}»";
			string item = PrepareResolutionValue(deparment, resolutionDate);
			SevProtocolFileData subsection = GetDataOrCreate(3, 7, title, inline: false);
			subsection.Messages.Add(item);
		}

		public void ExternalExecutor(string organization, string itemNumber)
		{
			string title = $"Добавлен внешний исполнитель поручения «{organization}»:";
			SevProtocolFileData subsection = GetDataOrCreate(3, 7, title, inline: false);
			subsection.Messages.Add($"№ пункта {itemNumber}");
		}

		public void ContactChanged(Organization organization, string chief)
		{
			// The organization is part of the title of subsection 8, so chiefs of organizations
			// recorded later are listed under the first organization's name.
			SevProtocolFileData subsection = GetDataOrCreate(3, 8, "Исполнитель-организация " + organization.ShortName + " заменен на начальника организации:", inline: true);
			subsection.Messages.Add(chief);
		}

		/// <summary>
		/// Returns without recording when both arguments are null. Otherwise PreparePerson turns a
		/// null person into its not-filled text, and a null organization leaves the part after the
		/// hyphen empty: a person with FIO "A" and no post and no organization gives "A-".
		/// </summary>
		public void ExecutorDeleted(Organization organization, OfficialPerson person)
		{
			List<string> names = new List<string>();
			if (person != null)
			{
				names.Add(PreparePerson(person));
			}
			if (organization != null)
			{
				names.Add(organization.ShortName);
			}
			if (!names.Any())
			{
				return;
			}
			string title = "Не был отредактирован существующий на поручении лог.удаленный исполнитель, указанный в паспорте";
			// Subsection index 11 is placed by Sort after any lower-numbered subsections of
			// section 3.
			SevProtocolFileData subsection = GetDataOrCreate(3, 11, title, inline: true);
			subsection.Messages.Add($"{PreparePerson(person)}-{organization?.ShortName}");
		}

		private string PrepareResolutionValue(string department, DateTime? date)
		{
			// With a date this yields "Автор резолюции D от dd/MM/yyyy"; without a date the date
			// part is dropped instead of shown as a placeholder.
			return !date.HasValue ? $"Автор резолюции {department}" : $"Автор резолюции {department} {PrepareValue(date, prefix: true)}";
		}

		/// <summary>
		/// Requires a non-DOC protocol, where section 7 exists. Clearing first keeps only the
		/// latest signature message, so an add followed by a change reports just the change.
		/// </summary>
		public void SignAdded()
		{
			SevProtocolFileData section = _data.Childs.FirstOrDefault((SevProtocolFileData c) => c.Index == 7);
			section.Messages.Clear();
			section.Messages.Add("Добавлена подпись резолюции");
		}

		public void SignChanged()
		{
			SevProtocolFileData section = _data.Childs.FirstOrDefault((SevProtocolFileData c) => c.Index == 7);
			section.Messages.Clear();
			section.Messages.Add("Изменена подпись резолюции");
		}

		/// <summary>
		/// The responsible executor gets the "(отв.)" suffix. Added, removed and not-removed
		/// executors go to subsections 1 to 3 of section 6 as comma-joined lists.
		/// </summary>
		public void ExecutorAdded(string department, bool main)
		{
			SevProtocolFileData subsection = GetDataOrCreate(6, 1, "Добавлены:", inline: true);
			string item = (main ? (department + " (отв.)") : department);
			subsection.Messages.Add(item);
		}

		public void ExecutorRemoved(string department, bool main)
		{
			SevProtocolFileData subsection = GetDataOrCreate(6, 2, "Удалены:", inline: true);
			string item = (main ? (department + " (отв.)") : department);
			subsection.Messages.Add(item);
		}

		public void ExecutorNotRemoved(string department, bool main, DateTime reportDate)
		{
			SevProtocolFileData subsection = GetDataOrCreate(6, 3, "Не удалены (есть отчет исполнителя):", inline: true);
			department = (main ? (department + " (отв.)") : department);
			string item = $"{department} отчет об исполнении от {reportDate:dd/MM/yyyy}";
			subsection.Messages.Add(item);
		}

		public void ReplyExecutorsChanged(string oldReplyExecutors, string newReplyExecutors)
		{
			// Equal strings, including two nulls, record nothing. Otherwise each side is wrapped
			// in braces, so a null side prints as "{}".
			if (oldReplyExecutors != newReplyExecutors)
			{
				string item = $"Было {"{" + oldReplyExecutors + "}"}, стало {"{" + newReplyExecutors + "}"}";
				SevProtocolFileData subsection = GetDataOrCreate(6, 4, "Изменен перечень ответственных исполнителей:", inline: true);
				subsection.Messages.Add(item);
			}
		}

		/// <summary>
		/// Subsection 5 is created even if the list is empty or no person has an FIO or a Post; the
		/// empty subsection is then left out of the output by IsEmpty.
		/// </summary>
		public void RepeatedExecutor(List<OfficialPerson> dublicates)
		{
			SevProtocolFileData subsection = GetDataOrCreate(6, 5, "Не добавлены повторно исполнители в списки исполнителей поручений:", inline: true);
			foreach (OfficialPerson dublicate in dublicates)
			{
				if (!string.IsNullOrWhiteSpace(dublicate.FIO) || !string.IsNullOrWhiteSpace(dublicate.Post))
				{
					// FIO takes precedence; Post is used only when FIO is blank.
					string item = (string.IsNullOrWhiteSpace(dublicate.FIO) ? dublicate.Post : dublicate.FIO);
					subsection.Messages.Add(item);
				}
			}
		}

		/// <summary>
		/// Files with an electronic signature get the "(ЭП)" suffix. Added files and new file
		/// versions are listed one per line in section 2.
		/// </summary>
		public void FileAdded(string filename, bool eds)
		{
			SevProtocolFileData subsection = GetDataOrCreate(2, 1, "Добавлены файлы:", inline: false);
			if (eds)
			{
				filename += " (ЭП)";
			}
			subsection.Messages.Add(filename);
		}

		public void FileVersionAdded(string filename, bool eds)
		{
			SevProtocolFileData subsection = GetDataOrCreate(2, 2, "Добавлены новые версии файлов:", inline: false);
			if (eds)
			{
				filename += " (ЭП)";
			}
			subsection.Messages.Add(filename);
		}

		public void FileSecure(string secure, string filename)
		{
			// The access label is only in the title, so every file is listed under the label given
			// in the first call.
			string title = $"В том числе файлы (новые версии файлов) с логически удаленным грифом доступа «{secure}»:";
			SevProtocolFileData subsection = GetDataOrCreate(2, 3, title, inline: true);
			subsection.Messages.Add(filename);
		}

		/// <summary>
		/// The caller chooses both indices, so these failures can be filed in any existing section.
		/// If the subsection already exists under another title, the file is listed there and this
		/// title is not used.
		/// </summary>
		public void FileExtension(int parentIndex, int childIndex, string filename)
		{
			SevProtocolFileData subsection = GetDataOrCreate(parentIndex, childIndex, "Не добавлены новые файлы (ограничение по расширению файлов):", inline: true);
			subsection.Messages.Add(filename);
		}

		public void FileSize(int parentIndex, int childIndex, string filename)
		{
			SevProtocolFileData subsection = GetDataOrCreate(parentIndex, childIndex, "Не добавлены новые файлы (ограничение по максимальному размеру):", inline: true);
			subsection.Messages.Add(filename);
		}

		public void FileConfidentional(int parentIndex, int childIndex, string filename)
		{
			SevProtocolFileData subsection = GetDataOrCreate(parentIndex, childIndex, "Не выполнена досылка файлов с ограничительным грифом доступа в РК с неограничительным грифом доступа:", inline: true);
			subsection.Messages.Add(filename);
		}

		public void RubricNotFound(string rubric)
		{
			SevProtocolFileData subsection = GetDataOrCreate(5, 1, "Не найдены рубрики в справочнике рубрик:", inline: true);
			subsection.Messages.Add(rubric);
		}

		/// <summary>
		/// The parent section must already exist from the constructor; otherwise section is null.
		/// The subsection is created with the given title and inline mode only on first use, and
		/// later calls with the same indices keep the first title and mode.
		/// </summary>
		private SevProtocolFileData GetDataOrCreate(int indexParent, int indexChild, string title, bool inline)
		{
			SevProtocolFileData section = _data.Childs.FirstOrDefault((SevProtocolFileData c) => c.Index == indexParent);
			SevProtocolFileData subsection = section.Childs.FirstOrDefault((SevProtocolFileData c) => c.Index == indexChild);
			if (subsection == null)
			{
				subsection = section.AppendChild(indexChild, title, inline);
			}
			return subsection;
		}

		private string PrepareValue(string value)
		{
			// Null, empty and whitespace-only values all print as "[ ]".
			if (string.IsNullOrWhiteSpace(value))
			{
				return "[ ]";
			}
			return value;
		}

		/// <summary>
		/// Joins the non-empty FIO and Post with a hyphen, e.g. "A-B", or just "B" when FIO is
		/// empty. Whitespace-only parts are kept, and a null person gives the not-filled text.
		/// </summary>
		private string PreparePerson(OfficialPerson officialPerson)
		{
			if (officialPerson == null)
			{
				return "Представитель не заполнен в паспорте";
			}
			return string.Join("-", new List<string>
			{
				officialPerson.FIO,
				officialPerson.Post
			}.Where((string mp) => !string.IsNullOrEmpty(mp)));
		}

		/// <summary>
		/// Quoting the slashes keeps "/" literal instead of using the culture's date separator.
		/// With prefix, the "от " in the format string is copied literally, so the output is "от
		/// dd/MM/yyyy".
		/// </summary>
		private string PrepareValue(DateTime? date, bool prefix)
		{
			if (date.HasValue)
			{
				if (!prefix)
				{
					return date.Value.ToString("dd'/'MM'/'yyyy");
				}
				return date.Value.ToString("от dd'/'MM'/'yyyy");
			}
			if (!prefix)
			{
				return "[ ]";
			}
			return "от [ ]";
		}

		/// <summary>
		/// Throws unless the protocol is DOC and the helper has a loaded card. An existing .txt
		/// attachment with the protocol description that is not marked Deleted gets the new text in
		/// front; otherwise a new hidden attachment that is not signed and not sent is created with
		/// the full text.
		/// </summary>
		public void WriteToProtocolFile(DOC_RC_Helper helper)
		{
			if (helper == null || helper.DocRc == null || _type != SevProtocolFileType.DOC)
			{
				throw new Exception("Запись в файл протокола документа невозможна.");
			}
			// Attachments marked Deleted are skipped, so after a removal a new protocol attachment
			// is created instead of writing to the removed one.
			REF_FILE_Entity protocolFile = helper.DocRc.REF_FILE_List.FirstOrDefault((REF_FILE_Entity file) => file.DESCRIPTION == FILENAME && file.NAME.EndsWith(".txt") && file._State != EntityStateEnum.Deleted);
			if (protocolFile == null)
			{
				// ToStream sorts the sections first, so subsections created out of order come out
				// in ascending number order here too.
				protocolFile = helper.Append_REF_FILE(FILENAME, null);
				protocolFile.IS_HIDDEN = 1;
				protocolFile.APPLY_EDS = 0;
				protocolFile.SEND_ENABLED = 0;
				// The extension is added after creation, so the .txt check in the lookup above
				// matches this attachment on the next call.
				protocolFile.NAME += ".txt";
				RefFileHelper.SetContents(protocolFile, ToStream());
				helper.ApplyDefaultRefFileRules(protocolFile);
			}
			else
			{
				AppendProtocolMessages(protocolFile);
			}
		}

		/// <summary>
		/// Throws unless the protocol is not DOC and the helper has a loaded resolution. This
		/// lookup matches on description only, and a new attachment is only excluded from sending;
		/// IS_HIDDEN, APPLY_EDS and the default rules are left as Append_REF_FILE sets them.
		/// </summary>
		public void WriteToProtocolFile(RESOLUTION_Helper helper)
		{
			if (helper == null || helper.Res == null || _type == SevProtocolFileType.DOC)
			{
				throw new Exception("Запись в файл протокола поручения невозможна.");
			}
			REF_FILE_Entity protocolFile = helper.Res.REF_FILE_List.FirstOrDefault((REF_FILE_Entity file) => file.DESCRIPTION == "Протокол автоматического редактирования" && file._State != EntityStateEnum.Deleted);
			if (protocolFile == null)
			{
				protocolFile = helper.Append_REF_FILE("Протокол автоматического редактирования", null);
				protocolFile.NAME += ".txt";
				protocolFile.SEND_ENABLED = 0;
				RefFileHelper.SetContents(protocolFile, ToStream());
			}
			else
			{
				AppendProtocolMessages(protocolFile);
			}
		}

		/// <summary>
		/// Writes the new protocol block first and the old text after it, so the newest record is
		/// at the top. StreamReader decodes the old content by its byte-order mark if one is
		/// present, and as UTF-8 otherwise.
		/// </summary>
		private void AppendProtocolMessages(REF_FILE_Entity protocolFile)
		{
			using MemoryStream destination = new MemoryStream();
			RefFileHelper.GetContents(protocolFile, destination);
			destination.Position = 0L;
			TextReader textReader = new StreamReader(destination);
			string oldText = textReader.ReadToEnd();
			_data.Sort();
			// The extra newline adds a blank line between the new block and the older entries.
			StringBuilder stringBuilder = new StringBuilder(_data.ToString() + Environment.NewLine);
			stringBuilder.AppendLine(oldText);
			Stream stream = ToStream(stringBuilder.ToString());
			RefFileHelper.SetContents(protocolFile, stream);
		}

		public Stream ToStream()
		{
			// Sort reorders the shared tree in place, so any later render also keeps ascending
			// Index order.
			_data.Sort();
			return ToStream(_data.ToString());
		}

		/// <summary>
		/// Writes the text as UTF-8 with the encoding's preamble and rewinds the stream so the
		/// caller reads from the start. The writer is not disposed, because disposing it would also
		/// close the stream.
		/// </summary>
		public Stream ToStream(string content)
		{
			MemoryStream memoryStream = new MemoryStream();
			StreamWriter streamWriter = new StreamWriter(memoryStream, Encoding.UTF8);
			streamWriter.Write(content);
			streamWriter.Flush();
			memoryStream.Position = 0L;
			return memoryStream;
		}
	}
}

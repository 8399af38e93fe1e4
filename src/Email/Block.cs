using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Briraria.Delo.Sev.Email
{
    /// <summary>
    /// Блок предназначен для группировки последующих сообщений в протоколе
    /// </summary>
    public class Block : IComparable<Block>
    {
        /// <summary>
        /// Порядок блока (сортировка).
        /// </summary>
        private int _index;

        /// <summary>
        /// Заголовок блока.
        /// </summary>
        private string _title;

        /// <summary>
        /// Флаг объединять сообщения в одну строку.
        /// </summary>
        private bool _inline;

        /// <summary>
        /// Список сообщений.
        /// </summary>
        private List<string> _message;

        /// <summary>
        /// Вложенные блоки. Упорядочены в соответствии <see cref="Index"/>.
        /// </summary>
        private List<Block> _childrens;

        /// <summary>
        /// Порядок блока.
        /// </summary>
        public int Index
        {
            get { return _index; }
        }

        /// <summary>
        /// Заголовок блока.
        /// </summary>
        public string Title
        {
            get { return _title; }
        }

        /// <summary>
        /// Выводить сообщения в одну строку.
        /// </summary>
        public bool Inline
        {
            get { return _inline; }
        }

        /// <summary>
        /// Сообщения.
        /// </summary>
        public List<string> Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Вложенные блоки.
        /// </summary>
        public List<Block> Childrens
        {
            get { return _childrens; }
        }

        /// <summary>
        /// Включает ли блок сообщения.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // A block counts as empty when it has no messages of its own and all its
                // descendants are empty, so a title alone is never printed.
                bool isEmpty = (Message.Count == 0);
                isEmpty = isEmpty && (_childrens.Count == 0 || _childrens.All(c => c.IsEmpty));
                return isEmpty;
            }
        }

        /// <summary>
        /// Новый экземпляр блока.
        /// </summary>
        /// <param name="index">Индекс.</param>
        /// <param name="title">Заголовок.</param>
        public Block(int index, string title, bool inline)
        {
            _index = index;
            _title = title;
            _inline = inline;
            _message = new List<string>();
            _childrens = new List<Block>();
        }

        /// <summary>
        /// Добавление вложенного блока.
        /// </summary>
        /// <param name="index">Порядок.</param>
        /// <param name="title">Заголовок блока.</param>
        /// <param name="inline">Выводить сообщения в одну строку.</param>
        /// <returns>Вложенный блок.</returns>
        public Block AddBlock(int index, string title, bool inline)
        {
            // Adding an index that already exists returns the existing block, and the new title
            // and inline flag are ignored.
            Block block = _childrens.FirstOrDefault(b => b.Index == index);
            if (block == null)
            {
                block = new Block(index, title, inline);
                _childrens.Add(block);
            }
            return block;
        }

        /// <summary>
        /// Пополнить сообщения блока.
        /// </summary>
        /// <param name="message">Сообщение.</param>
        /// <param name="args">Аргументы.</param>
        public void AddMessage(string message, params object[] args)
        {
            // The text is formatted before the duplicate check, so equal formatted lines are
            // stored only once.
            message = String.Format(message, args);
            // Messages are unique within a block; a repeated line is silently dropped.
            if (_message.Contains(message)) { return; }
            _message.Add(message);
        }


        /// <summary>
        /// Пополнить сообщения блока.
        /// </summary>
        /// <param name="message">Сообщение.</param>
        public void AddMessage(string message)
        {
            if (_message.Contains(message)) { return; }
            _message.Add(message);
        }


        /// <summary>
        /// Установить сообщение в блоке.
        /// </summary>
        /// <param name="message">Сообщение.</param>
        /// <param name="args">Аргументы.</param>
        public void SetMessage(string message, params object[] args)
        {
            // Clearing first makes the block hold just this one message.
            _message.Clear();
            AddMessage(message, args);
        }


        /// <summary>
        /// Установить сообщение в блоке.
        /// </summary>
        /// <param name="message">Сообщение.</param>
        public void SetMessage(string message)
        {
            _message.Clear();
            AddMessage(message);
        }


        /// <summary>
        /// Получить дочерний блок по индексу.
        /// </summary>
        /// <param name="index">Индекс</param>
        /// <returns>Дочерний блок.</returns>
        public Block GetChild(int index)
        {
            return _childrens.FirstOrDefault(b => b._index == index);
        }


        /// <summary>
        /// Отсортировать рекурсивно по индексу блоки в протоколе.
        /// </summary>
        public void Sort()
        {
            // Uses CompareTo, so sibling blocks are ordered by ascending Index; the sort is
            // applied recursively to each child.
            _childrens.Sort();
            _childrens.ForEach(b => { b.Sort(); });
        }


        /// <summary>
        /// Конвертация в строковый вид.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            if (IsEmpty)
            {
                return String.Empty;
            }
            else
            {
                StringBuilder result = new StringBuilder();
                if (!String.IsNullOrEmpty(_title))
                {
                    result.AppendLine(_title);
                }
                if (_message.Count != 0)
                {
                    // Inline blocks join messages with ", " on one line, others put each message
                    // on its own line; either way a blank line follows.
                    string message = _inline ? String.Join(", ", _message) : String.Join("\r\n", _message);
                    result.AppendLine(message);
                    result.AppendLine();
                }
                // Empty children are skipped, so blocks with no messages add no stray headers to
                // the output.
                foreach (Block child in _childrens.Where(c => c.IsEmpty == false))
                {
                    result.Append(child.ToString());
                }
                return result.ToString();
            }
        }

        public int CompareTo(Block other)
        {
            // Subtraction is used for the comparison; the indexes used here are small, so this
            // cannot overflow.
            return Index - other.Index;
        }
    }
}

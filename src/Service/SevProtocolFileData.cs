/*
 * One node of the protocol tree: a titled group of messages with numbered children, rendered
 * recursively as text in which empty nodes produce nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Briraria.Delo.Sev.Service
{
	public class SevProtocolFileData
	{
		public int Index { get; set; }

		public string Title { get; set; }

		/// <summary>
		/// When true, messages are joined on one line with commas; when false, each message goes on
		/// its own line.
		/// </summary>
		public bool Inline { get; set; }

		/// <summary>
		/// A node counts as empty when it has no messages and all its children, if any, are empty.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				if (Messages.Any())
				{
					return false;
				}
				return Childs.All((SevProtocolFileData c) => c.IsEmpty);
			}
		}

		public List<string> Messages { get; set; }

		public SevProtocolFileData Parent { get; private set; }

		public List<SevProtocolFileData> Childs { get; set; }

		public SevProtocolFileData(SevProtocolFileData parent)
		{
			Messages = new List<string>();
			Parent = parent;
			Childs = new List<SevProtocolFileData>();
		}

		/// <summary>
		/// Index is unique among siblings: an existing child with that index is returned unchanged,
		/// and the new title and inline flag are ignored.
		/// </summary>
		public SevProtocolFileData AppendChild(int index, string title, bool inline)
		{
			SevProtocolFileData child = Childs.FirstOrDefault((SevProtocolFileData b) => b.Index == index);
			if (child == null)
			{
				child = new SevProtocolFileData(this)
				{
					Index = index,
					Title = title,
					Inline = inline
				};
				Childs.Add(child);
			}
			return child;
		}

		public void Sort()
		{
			Childs.Sort((SevProtocolFileData x, SevProtocolFileData y) => x.Index.CompareTo(y.Index));
			Childs.ForEach(delegate(SevProtocolFileData c)
			{
				c.Sort();
			});
		}

		/// <summary>
		/// Prints the title, then the messages and a blank line, then each non-empty child. An
		/// empty node yields an empty string even if it has a title.
		/// </summary>
		public override string ToString()
		{
			if (IsEmpty)
			{
				return string.Empty;
			}
			StringBuilder stringBuilder = new StringBuilder();
			if (!string.IsNullOrEmpty(Title))
			{
				stringBuilder.AppendLine(Title);
			}
			if (Messages.Count > 0)
			{
				string value = (Inline ? string.Join(", ", Messages) : string.Join("\r\n", Messages));
				stringBuilder.AppendLine(value);
				stringBuilder.AppendLine();
			}
			foreach (SevProtocolFileData item in Childs.Where((SevProtocolFileData c) => !c.IsEmpty))
			{
				stringBuilder.Append(item.ToString());
			}
			return stringBuilder.ToString();
		}
	}
}

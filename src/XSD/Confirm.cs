using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Common;

namespace Briraria.Delo.Sev.XSD
{
	/// <summary>
	/// Класс конфирма сообщения
	/// </summary>
	[Serializable]
	[XmlRoot]
	[XmlInclude(typeof(ReceiveDocumentConfirm))]
	public class Confirm
	{
		/// <summary>
		/// Статус того что получанель обработал документ, взможные значения смотреть в ReceiveDocumentStatus
		/// </summary>
		[XmlIgnore]
		public System.Enum Status { get; set; }
		/// <summary>
		/// Сообщение (комментарий)
		/// </summary>
		public string Message { get; set; }
		/// <summary>
		/// Расширение для получания произвольных данных
		/// </summary>
		[XmlAnyElement]
		public List<System.Xml.XmlElement> Data { get; set; }
	}
}

using System;
using System.Xml.Serialization;
using Briraria.Delo.Common;

namespace Briraria.Delo.Sev.XSD
{
	///<summary>
	///Содержит результат обработки получателем документа счет
	///</summary>
	[Serializable]
	public class ReceiveDocumentConfirm : Confirm
	{
		/// <summary>
		/// Статус того что получанель обработал документ (счет)
		/// </summary>
		public new ReceiveDocumentStatus Status
		{
			// base.Status must hold a ReceiveDocumentStatus; null or another enum type throws on
			// this cast.
			get { return (ReceiveDocumentStatus)base.Status; }
			set { base.Status = value; }
		}
	}
}

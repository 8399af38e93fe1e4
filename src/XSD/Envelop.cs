/*
 * Describes an XML message envelope with addressing, subject, body, sender and server time,
 * written in a fixed element order, with an optional receipt date carried through a surrogate
 * pair.
 */
using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD
{
    [XmlRoot]
    [Serializable]
    public class Envelop
    {
        [XmlElement(Order = 1)]
        public string Address { get; set; }
        [XmlElement(Order = 2)]
        public string MessageDir { get; set; }
        [XmlElement(Order = 3)]
        public string Channel { get; set; }
		[XmlElement(Order = 4)]
		public string Subject { get; set; }
		[XmlElement(Order = 5)]
		public string Body { get; set; }
		[XmlElement(Order = 6)]
		public string Sender { get; set; }
        [XmlElement(Order = 7)]
		public string FailureFile { get; set; }

        [XmlIgnore]
        public DateTime? ReceiptDate { get; set; }

        /// <summary>
        /// XmlSerializer writes ReceiptDate through this non-nullable surrogate, and skips it when
        /// the matching Specified property below is false, so a null date is left out of the XML.
        /// </summary>
        [XmlElement("ReceiptDate", Order = 8)]
        public DateTime _xmlSurrogateReceiptDate
        {
            get { return (DateTime)ReceiptDate; }
            set { ReceiptDate = value; }
        }

        [XmlIgnore]
        public bool _xmlSurrogateReceiptDateSpecified
        {
            get { return ReceiptDate.HasValue; }
            set
            {
                // Only false clears the date; true keeps whatever the surrogate setter stored.
                if (!value)
                {
                    ReceiptDate = null;
                }
            }
        }

        [XmlElement(Order = 9)]
        public int Encrypt_flag { get; set; }
        [XmlElement(Order = 10)]
        public string Certificate { get; set; }

        [XmlElement(Order = 11)]
        public DateTime ServerTime { get; set; }
    }
}

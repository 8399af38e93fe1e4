/*
 * Serializable filter made of DocType entries, each pairing a Field with an Etalon string.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Common;

namespace Briraria.Delo.Sev.XSD
{
    [XmlRoot]
    [Serializable]
    public class FilterConfig
    {
		public FilterConfig()
		{
			// The list starts empty, so callers can add entries without a null check.
			this.DocType = new List<DocType>();
		}

        [XmlElement]
        public List<DocType> DocType { get; set; }
	}

    [Serializable]
    public class DocType
    {
        public string Field { get; set; }
        public string Etalon { get; set; }
    }
}

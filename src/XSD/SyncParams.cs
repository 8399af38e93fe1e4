/*
 * Synchronization request naming a type, an owner and recipients, turned into XML text by ToXml.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Common;

namespace Briraria.Delo.Sev.XSD
{
    [Serializable]
    public class SyncParams
    {
        public SyncType Type { get; set; }

        public string Owner { get; set; }

        public List<string> Recipients { get; set; }

        public SyncParams()
        {
            // Recipients starts empty, so new requests can add to it directly.
            Recipients = new List<string>();
        }

        public string ToXml()
        {
            return XmlSerializationHelper.SerializeToXml(this);
        }
    }
}

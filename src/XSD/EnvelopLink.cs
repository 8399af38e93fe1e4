/*
 * Points to a stored envelope by its file name and the full path of its directory.
 */
using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.XSD
{
    [XmlRoot]
    [Serializable]
    public class EnvelopLink
    {
        public string FileName { get; set; }

        public string FullDirectoryPath { get; set; }
    }
}

/*
 * Provides shared XmlSerializer instances for DocumentInfo and ReportInfo that map selected
 * members of the exchange types onto the extension namespaces they belong to. Both serializers are
 * built from identical attribute overrides, and each is created on first access and reused
 * afterwards.
 */
using Briraria.Delo.XSD;
using System;
using System.Xml.Serialization;

namespace Briraria.Delo.Sev.Service;

public static class SevSerializer // создает сериалайзеры только один раз
{
    /// <summary>
    /// Reuse matters because an XmlSerializer built with XmlAttributeOverrides generates a new
    /// serialization assembly on every construction. Lazy's default thread-safe mode runs each
    /// factory a single time, even when several threads access it first at once.
    /// </summary>
    private static readonly Lazy<XmlSerializer> _docInfoSerializer = new (() => new XmlSerializer(typeof(DocumentInfo), CreateAttributesOverride()));
    private static readonly Lazy<XmlSerializer> _reportInfoSerializer = new (() => new XmlSerializer(typeof(ReportInfo), CreateAttributesOverride()));
    public static XmlSerializer DocInfoSerializer => _docInfoSerializer.Value;
    public static XmlSerializer ReportInfoSerializer => _reportInfoSerializer.Value;

    /// <summary>
    /// Builds a new override set on each call. Each entry names a declaring type and member and
    /// replaces that member's XML mapping. DeloFile's eTag becomes an attribute in the Ext2015
    /// namespace, and the remaining members become elements, mostly in the dated extension
    /// namespaces.
    /// </summary>
    private static XmlAttributeOverrides CreateAttributesOverride() // https://docs.microsoft.com/en-us/troubleshoot/developer/visualstudio/csharp/language-compilers/inconsistently-declared-derived-types
    {
        var ovr = new XmlAttributeOverrides();
        ovr.Add(typeof(DeloFile), "eTag", new XmlAttributes { XmlAttribute = new XmlAttributeAttribute { AttributeName = "eTag", Namespace = "http://www.briraria.ru/2010/sev/Ext2015" } });
        // Surrogate members are written under the element names TermDate and EDocument, so the XML
        // carries those names rather than the member names.
        ovr.Add(typeof(Approval), "_xmlSurrogateTermDate", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "TermDate", Namespace = "http://www.briraria.ru/2010/sev/Ext2016" } } });
        ovr.Add(typeof(Document), "AccompDoc", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "AccompDoc", Namespace = "http://www.briraria.ru/2010/sev/Ext2016" } } });
        ovr.Add(typeof(Document), "_xmlSurrogateEDocument", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "EDocument", Namespace = "http://www.briraria.ru/2010/sev/Ext2016" } } });
        ovr.Add(typeof(Notification), "Editing", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "Editing", Namespace = "http://www.briraria.ru/2010/sev/Ext2016" } } });
        ovr.Add(typeof(Notification), "ProjectRegistrationNotification", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "ProjectRegistrationNotification", Namespace = "http://www.briraria.ru/2010/sev/Ext2018" } } });
        ovr.Add(typeof(Subscriptions), "ProjectRegistrationSubscription", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "ProjectRegistrationSubscription", Namespace = "http://www.briraria.ru/2010/sev/Ext2018" } } });
        ovr.Add(typeof(Addressee), "Type", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "Type", Namespace = "http://www.briraria.ru/2010/sev/Ext2019" } } });
        ovr.Add(typeof(Addressee), "Consists", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "Consists", Namespace = "http://www.briraria.ru/2010/sev/Ext2019" } } });
        ovr.Add(typeof(EDS), "EDSContact", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "EDSContact", Namespace = "http://www.briraria.ru/2010/sev/Ext2019_2" } } });
        // Some members are mapped to the base namespace rather than an extension one, so their
        // elements serialize in it whichever namespace their containing element uses.
        ovr.Add(typeof(EDSContact), "Contact", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "Contact", Namespace = "http://www.briraria.ru/2010/sev" } } });
        ovr.Add(typeof(Notification), "AddresseeRegNotification", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "AddresseeRegNotification", Namespace = "http://www.briraria.ru/2010/sev/Ext2019_2" } } });
        ovr.Add(typeof(AddresseRegistration), "Contact", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "Contact", Namespace = "http://www.briraria.ru/2010/sev" } } });
        ovr.Add(typeof(AddresseRegistration), "RegistrationInfo", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "RegistrationInfo", Namespace = "http://www.briraria.ru/2010/sev" } } });
        ovr.Add(typeof(AddresseRegistration), "DeliveryType", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "DeliveryType", Namespace = "http://www.briraria.ru/2010/sev" } } });
        ovr.Add(typeof(Subscriptions), "AddresseeRegSubscription", new XmlAttributes { XmlElements = { new XmlElementAttribute { ElementName = "AddresseeRegSubscription", Namespace = "http://www.briraria.ru/2010/sev/Ext2019_2" } } });
        return ovr;
    }
}

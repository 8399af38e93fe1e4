// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
using System;
using System.Xml.Serialization;
using Briraria.Delo.Xsd.Resources;

namespace Briraria.Delo.XSD
{
    /// <summary>
    /// The events the sender of a document wants to be notified of.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Subscriptions
    {
        /// <summary>
        /// A new instance per call, every event present and none included, so that a rule or claim
        /// holding it may change it freely.
        /// </summary>
        public static Subscriptions Empty => new Subscriptions
        {
            Reception = new SubscriptionEvent(),
            Registration = new SubscriptionEvent(),
            Forwarding = new SubscriptionEvent(),
            Redirection = new SubscriptionEvent(),
            Consideration = new SubscriptionEvent(),
            Report = new SubscriptionEvent(),
            Answer = new SubscriptionEvent(),
            VisaDirection = new SubscriptionEvent(),
            SignDirection = new SubscriptionEvent(),
            VisaInformation = new SubscriptionEvent(),
            SignInformation = new SubscriptionEvent(),
            ProjectRegistrationSubscription = new SubscriptionEvent(),
            AddresseeRegSubscription = new SubscriptionEvent(),
        };

        /// <summary>
        /// Days after which reports are no longer sent; 0 means no limit.
        /// </summary>
        [XmlAttribute]
        public int StopDayCount { get; set; }

        public SubscriptionEvent Reception { get; set; }
        public SubscriptionEvent Registration { get; set; }
        public SubscriptionEvent Forwarding { get; set; }
        public SubscriptionEvent Redirection { get; set; }
        public SubscriptionEvent Consideration { get; set; }
        public SubscriptionEvent Report { get; set; }
        public SubscriptionEvent Answer { get; set; }
        public SubscriptionEvent VisaDirection { get; set; }
        public SubscriptionEvent SignDirection { get; set; }
        public SubscriptionEvent VisaInformation { get; set; }
        public SubscriptionEvent SignInformation { get; set; }

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespaceExt2018)]
        public SubscriptionEvent ProjectRegistrationSubscription { get; set; }

        [XmlElement(Namespace = SchemaV3.SEV_TargetNamespaceExt2019_2)]
        public SubscriptionEvent AddresseeRegSubscription { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class SubscriptionEvent
    {
        [XmlAttribute]
        public bool Include { get; set; }
    }
}

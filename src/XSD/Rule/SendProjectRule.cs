/*
 * Root XML rule for sending a project, holding contact and project options under ScriptConfig plus
 * subscriptions.
 */
using System;
using System.Xml.Serialization;
using Briraria.Delo.XSD;

namespace Briraria.Delo.Sev.XSD.Rule
{
    [XmlRoot]
    [Serializable]
    public class SendProjectRule
    {
        public SendProjectRule()
        {
            ScriptConfig = new SendProjectRuleConfig();
            // Subscriptions defaults to Subscriptions.Empty rather than null.
            Subscriptions = Subscriptions.Empty;
        }

        public SendProjectRuleConfig ScriptConfig { get; set; }

        public Subscriptions Subscriptions { get; set; }
    }

    [Serializable]
    public class SendProjectRuleConfig
    {
        public SendProjectRuleConfig()
        {
            // Both option groups are created here, so a rule built in code has no null sections.
            Contact = new SendContactOptions();
            Project = new SendProjectOptions();
        }

        public SendContactOptions Contact { get; set; }
        public SendProjectOptions Project { get; set; }
    }
}

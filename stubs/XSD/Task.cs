// Stand-in for the host program's exchange-format library (Briraria.Delo.XSD).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo.Xsd.Resources;

namespace Briraria.Delo.XSD
{
    /// <summary>
    /// A resolution or an item of a document.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Task : DeloEntity
    {
        public Task()
        {
            File = new List<DeloFile>();
            Executor = new List<Executor>();
        }

        public string TaskID { get; set; }
        public Parent Parent { get; set; }

        public TaskType? Type { get; set; }

        [XmlIgnore]
        public bool TypeSpecified => Type.HasValue;

        public bool IsProject { get; set; }
        public ResolutionAuthor Author { get; set; }
        public string Text { get; set; }

        [XmlElement]
        public List<DeloFile> File { get; set; }

        [XmlElement]
        public List<Executor> Executor { get; set; }

        public Control Control { get; set; }
        public Category Category { get; set; }
        public bool Privacy { get; set; }
        public string Number { get; set; }
        public string Note { get; set; }
        public ProjectPriority ProjectPriority { get; set; }
        public ProjectStatus ProjectStatus { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Parent
    {
        public string DocumentID { get; set; }
        public string TaskID { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class ResolutionAuthor
    {
        public Contact Contact { get; set; }

        public DateTime? SignDate { get; set; }

        [XmlIgnore]
        public bool SignDateSpecified => SignDate.HasValue;
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Executor : DeloEntity
    {
        public Executor()
        {
            File = new List<DeloFile>();
        }

        public Contact Contact { get; set; }
        public bool Responsible { get; set; }
        public ExecutionStatus Status { get; set; }
        public string Text { get; set; }

        public DateTime? Date { get; set; }

        [XmlIgnore]
        public bool DateSpecified => Date.HasValue;

        [XmlElement]
        public List<DeloFile> File { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SchemaV3.SEV_TargetNamespace)]
    public class Control
    {
        public Contact Contact { get; set; }

        public DateTime? Deadline { get; set; }

        [XmlIgnore]
        public bool DeadlineSpecified => Deadline.HasValue;

        public ControlState? State { get; set; }

        [XmlIgnore]
        public bool StateSpecified => State.HasValue;

        public string Summary { get; set; }

        public DateTime? FactDate { get; set; }

        [XmlIgnore]
        public bool FactDateSpecified => FactDate.HasValue;

        public DateTime? InterimDate { get; set; }

        [XmlIgnore]
        public bool InterimDateSpecified => InterimDate.HasValue;

        public string Resume { get; set; }
    }
}

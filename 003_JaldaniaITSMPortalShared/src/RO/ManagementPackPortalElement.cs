/*
 * Maps the ITSMPortalElement management pack extension onto classes through TypeMapping and
 * FieldMapping attributes. Each property reads and writes its value with GetField or SetField,
 * keyed by the mapped field name. The root element holds a Questions container, a MultiMappings
 * container and a Configuration string. The two containers are internal wrappers, created and
 * stored on first read so the public collections always have a container behind them. Each
 * question carries its ordinal, page and repeating-table settings, optional Depends conditions and
 * a nested configuration value, and each multi-mapping pairs a Template string with a Path string.
 */
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Configuration.Verification;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaldania.ITSMPortal.Shared.RO
{
    [Serializable]
    [TypeMapping("System.Extensibility", "1.0.0.0", "ITSMPortalElement")]
    public class ManagementPackPortalElement : ManagementPackElement
    {
        /// <summary>
        /// Public constructor for creating a new element inside the given management pack under the
        /// given name.
        /// </summary>
        public ManagementPackPortalElement(ManagementPack managementPack, string name) 
            : base(managementPack, name)
        {
        }

        internal ManagementPackPortalElement(Microsoft.EnterpriseManagement.IManagementPackStore store, ExtensionIdentifier objectIdentifier) : base(store, objectIdentifier)
        {
        }

        /// <summary>
        /// Returns an empty list on every call, so no verification problem is ever reported for
        /// this element.
        /// </summary>
        public override IList<ManagementPackVerificationResult> Verify(VerificationContext context)
        {
            return new List<ManagementPackVerificationResult>();
        }

        [FieldMapping("Questions")]
        private QuestionsType QuestionsType
        {
            get
            {
                QuestionsType qnType = GetField<QuestionsType>("Questions");

                // Always return a valid question type. This way we save from constantly having to check
                // for null which avoids unnecessary error checking code in the UI.
                if (qnType == null)
                {
                    // The new container is tied to the same management pack that hosts this
                    // element.
                    qnType = new QuestionsType(this.HostManagementPack);
                    // Storing the new container means later reads return this same instance rather
                    // than creating another.
                    SetField<QuestionsType>("Questions", qnType);
                }
                return qnType;
            }

            set
            {
                SetField<QuestionsType>("Questions", value);
            }
        }
        /// <summary>
        /// Public view of the question entries, reached through the private container so it works
        /// even when the pack held no Questions data.
        /// </summary>
        public ICollection<ITSMPortalQuestionDataType> Questions
        {
            get => QuestionsType.Questions;
        }

        /// <summary>
        /// Reached through the lazily created MultiMappingsType in the same way as Questions.
        /// </summary>
        public ICollection<MultiMappingType> MultiMappings
        {
            get => MultiMappingsType.MultiMappings;
        }

        [FieldMapping("MultiMappings")]
        private MultiMappingsType MultiMappingsType
        {
            get
            {
                MultiMappingsType mmType = GetField<MultiMappingsType>("MultiMappings");
                if (mmType == null)
                {
                    // Created and stored on first read, as with the Questions container, so
                    // repeated reads return the same instance.
                    mmType = new MultiMappingsType(this.HostManagementPack);
                    SetField<MultiMappingsType>("MultiMappings", mmType);
                }
                return mmType;
            }

            set => SetField("MultiMappings", value);
        }

        [FieldMapping("Configuration")]
        public string Configuration
        {
            // nameof yields "Configuration", the same key the FieldMapping attribute names, so a
            // rename of the property also changes the stored field.
            get => GetField<string>(nameof(Configuration));
            set => SetField(nameof(Configuration), value);
        }

    }

    [Serializable]
    [TypeMapping("System.Extensibility", "1.0.0.0", "QuestionsType")]
    internal class QuestionsType : Extension
    {
        public QuestionsType(ManagementPack managementPack)
            : base(managementPack)
        {
        }

        internal QuestionsType(Microsoft.EnterpriseManagement.IManagementPackStore store, ExtensionIdentifier objectIdentifier) : base(store, objectIdentifier)
        {
        }

        [FieldMapping("Question")]
        public ICollection<ITSMPortalQuestionDataType> Questions
        {
            get
            {
                // Reads the repeated Question children as one collection of question entries.
                return GetArrayField<ITSMPortalQuestionDataType>("Question");
            }
        }
    }

    [Serializable]
    [TypeMapping("System.Extensibility", "1.0.0.0", "ITSMPortalQuestionDataType")]
    public class ITSMPortalQuestionDataType : Extension
    {
        [FieldMapping(nameof(Ordinal))]
        public int Ordinal
        {
            get => GetField<int>(nameof(Ordinal));
            set => SetField(nameof(Ordinal), value);
        }

        [FieldMapping(nameof(IsPageBreak))]
        public bool IsPageBreak
        {
            get => GetField<bool>(nameof(IsPageBreak));
            set => SetField(nameof(IsPageBreak), value);
        }

        [FieldMapping(nameof(PageTitle))]
        public string PageTitle
        {
            get => GetField<string>(nameof(PageTitle));
            set => SetField(nameof(PageTitle), value);
        }

        [FieldMapping(nameof(IsRepeating))]
        public bool IsRepeating
        {
            get => GetField<bool>(nameof(IsRepeating));
            set => SetField(nameof(IsRepeating), value);
        }

        [FieldMapping(nameof(RepeatingTableTitle))]
        public string RepeatingTableTitle
        {
            get => GetField<string>(nameof(RepeatingTableTitle));
            set => SetField(nameof(RepeatingTableTitle), value);
        }

        [FieldMapping(nameof(FirstRepeatQuestion))]
        public int FirstRepeatQuestion
        {
            // FirstRepeatQuestion and LastRepeatQuestion are stored as plain ints; nothing in this
            // class checks that one is not greater than the other.
            get => GetField<int>(nameof(FirstRepeatQuestion));
            set => SetField(nameof(FirstRepeatQuestion), value);
        }

        [FieldMapping(nameof(LastRepeatQuestion))]
        public int LastRepeatQuestion
        {
            get => GetField<int>(nameof(LastRepeatQuestion));
            set => SetField(nameof(LastRepeatQuestion), value);
        }

        [FieldMapping(nameof(RepeatingTableMaxAppearance))]
        public int RepeatingTableMaxAppearance
        {
            get => GetField<int>(nameof(RepeatingTableMaxAppearance));
            set => SetField(nameof(RepeatingTableMaxAppearance), value);
        }

        [FieldMapping(nameof(RepeatingTableMinAppearance))]
        public int RepeatingTableMinAppearance
        {
            get => GetField<int>(nameof(RepeatingTableMinAppearance));
            set => SetField(nameof(RepeatingTableMinAppearance), value);
        }

        [FieldMapping(nameof(RepeatingTableShowInSummary))]
        public bool RepeatingTableShowInSummary
        {
            get => GetField<bool>(nameof(RepeatingTableShowInSummary));
            set => SetField(nameof(RepeatingTableShowInSummary), value);
        }

        /// <summary>
        /// The property name differs from the mapped field, so the literal "Depends" is the key.
        /// Unlike the root containers, no default instance is created when the field is absent.
        /// </summary>
        [FieldMapping("Depends")]
        public DependsType Sources
        {
            get { return GetField<DependsType>("Depends"); }
            set { SetField("Depends", value); }
        }

        [FieldMapping(nameof(Configuration))]
        public ConfigurationNested Configuration
        {
            // Holds a nested extension object rather than a plain string, unlike the root
            // element's Configuration.
            get => GetField<ConfigurationNested>(nameof(Configuration));
            set => SetField(nameof(Configuration), value);
        }

        public ITSMPortalQuestionDataType(ManagementPack managementPack)
            : base(managementPack)
        {
        }

        internal ITSMPortalQuestionDataType(Microsoft.EnterpriseManagement.IManagementPackStore store, ExtensionIdentifier objectIdentifier) : base(store, objectIdentifier)
        {
        }

        /// <summary>
        /// Groups the conditions under a question's Depends field as a repeated DependFromValue
        /// collection.
        /// </summary>
        [Serializable]
        [TypeMapping("System.Extensibility", "1.0.0.0", "ITSMPortalQuestionDataType/Depends")]
        public class DependsType : Extension
        {
            public DependsType(ManagementPack managementPack)
                : base(managementPack)
            {
            }

            internal DependsType(Microsoft.EnterpriseManagement.IManagementPackStore store, ExtensionIdentifier objectIdentifier) : base(store, objectIdentifier)
            {
            }

            [FieldMapping("DependFromValue")]
            public ICollection<DependFromValueType> DependFromValue
            {
                get
                {
                    return GetArrayField<DependFromValueType>("DependFromValue");
                }
            }

            [Serializable]
            [TypeMapping("System.Extensibility", "1.0.0.0", "ITSMPortalQuestionDataType/Depends/DependFromValue")]
            public class DependFromValueType : Extension
            {
                public DependFromValueType(ManagementPack managementPack)
                    : base(managementPack)
                {
                }

                internal DependFromValueType(Microsoft.EnterpriseManagement.IManagementPackStore store,
                    ExtensionIdentifier objectIdentifier) : base(store, objectIdentifier)
                { }

                [FieldMapping(nameof(DependFrom))]
                public int DependFrom
                {
                    get => GetField<int>(nameof(DependFrom));
                    set => SetField(nameof(DependFrom), value);
                }

                [FieldMapping(nameof(Mode))]
                public string Mode
                {
                    get => GetField<string>(nameof(Mode));
                    set => SetField(nameof(Mode), value);
                }

                [FieldMapping(nameof(Enabled))]
                public bool Enabled
                {
                    get => GetField<bool>(nameof(Enabled));
                    set => SetField(nameof(Enabled), value);
                }

                [FieldMapping(nameof(Operator))]
                public string Operator
                {
                    get => GetField<string>(nameof(Operator));
                    set => SetField(nameof(Operator), value);
                }

                [FieldMapping(nameof(Value))]
                public string Value
                {
                    get => GetField<string>(nameof(Value));
                    set => SetField(nameof(Value), value);
                }

                /// <summary>
                /// Stored as a string next to Value; nothing in this class reads it.
                /// </summary>
                [FieldMapping(nameof(QueryResultColumn))]
                public string QueryResultColumn
                {
                    get => GetField<string>(nameof(QueryResultColumn));
                    set => SetField(nameof(QueryResultColumn), value);
                }
            }
        }

        /// <summary>
        /// Its TypeMapping name starts with "ControlConfiguration" rather than the question type's
        /// prefix used by the Depends types. Both constructors are internal, so code outside this
        /// assembly cannot create one directly.
        /// </summary>
        [Serializable]
        [TypeMapping("System.Extensibility", "1.0.0.0", "ControlConfiguration/Configuration")]
        public class ConfigurationNested : Extension
        {
            internal ConfigurationNested(ManagementPack managementPack)
                : base(managementPack)
            {
            }

            internal ConfigurationNested(Microsoft.EnterpriseManagement.IManagementPackStore store, ExtensionIdentifier objectIdentifier) : base(store, objectIdentifier)
            {
            }

            /// <summary>
            /// The public name Data maps to the field "InnerValue", so the literal key must stay in
            /// step with the attribute.
            /// </summary>
            [FieldMapping("InnerValue")]
            public string Data
            {
                get => GetField<string>("InnerValue");
                set => SetField("InnerValue", value);
            }
        }
    }

    [Serializable]
    [TypeMapping("System.Extensibility", "1.0.0.0", "MultiMappingsType")]
    internal class MultiMappingsType : Extension
    {
        public MultiMappingsType(ManagementPack managementPack)
            : base(managementPack)
        {
        }

        internal MultiMappingsType(Microsoft.EnterpriseManagement.IManagementPackStore store, ExtensionIdentifier objectIdentifier) : base(store, objectIdentifier)
        {
        }

        [FieldMapping("MultiMapping")]
        public ICollection<MultiMappingType> MultiMappings
        {
            get
            {
                return GetArrayField<MultiMappingType>("MultiMapping");
            }
        }
    }

    [Serializable]
    [TypeMapping("System.Extensibility", "1.0.0.0", "MultiMappingType")]
    public class MultiMappingType : Extension
    {
        public MultiMappingType(ManagementPack managementPack)
            : base(managementPack)
        {
        }

        internal MultiMappingType(Microsoft.EnterpriseManagement.IManagementPackStore store, ExtensionIdentifier objectIdentifier) : base(store, objectIdentifier)
        {
        }

        [FieldMapping(nameof(Template))]
        public string Template
        {
            get => GetField<string>(nameof(Template));
            set => SetField(nameof(Template), value);
        }

        [FieldMapping(nameof(Path))]
        public string Path
        {
            get => GetField<string>(nameof(Path));
            set => SetField(nameof(Path), value);
        }
    }

}

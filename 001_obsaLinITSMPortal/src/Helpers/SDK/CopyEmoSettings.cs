/*
 * Holds copy settings keyed by a source and target class-name pair, built with ContructId. Each
 * CopyEmoSettingsInstance groups a template id, several name-to-name dictionaries and a nested
 * settings object. AddSettings stores an entry under the combined key, and GetSettings finds it
 * again while ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    public class CopyEmoSettings : Dictionary<string, CopyEmoSettingsInstance>
    {
        /// <summary>
        /// Joins the names with an underscore, so "Incident" and "Problem" give "Incident_Problem".
        /// </summary>
        public static string ContructId(string sourceClassName, string targetClassName)
        {
            return sourceClassName + "_" + targetClassName;
        }

        public CopyEmoSettingsInstance GetSettings(string sourceClassName, string targetClassName)
        {
            var id = ContructId(sourceClassName, targetClassName);
            // Scans every entry instead of indexing, because the dictionary's own key comparison
            // is case-sensitive. If keys differing only in case were both added, the first one
            // enumerated wins.
            var setting = this.FirstOrDefault(x => String.Equals(x.Key, id, StringComparison.CurrentCultureIgnoreCase)).Value;
            // A missing key and a key stored with a null value both end up here.
            if (setting == null)
            {
                throw new KeyNotFoundException("Unable to find settings for source class " + sourceClassName + " and target class " + targetClassName);
            }   
            return setting;
        }

        public void AddSettings(string sourceClassName, string targetClassName, CopyEmoSettingsInstance instance)
        {
            var id = ContructId(sourceClassName, targetClassName);
            // Dictionary.Add throws ArgumentException when the exact same combined key is already
            // present.
            this.Add(id, instance);
        }
    }  

    public class CopyEmoSettingsInstance
    {
        public class CopyEmoSettingsOtherSettings
        {
            public Guid SetSourceActivitiesStatus { get; set; }
        }

        public class CopyEmoSettingsAliasData
        {
            public string TargetAlias { get; set; }
            public string Processor { get; set; }
        }

        /// <summary>
        /// Nullable, so a settings entry can leave the template unset.
        /// </summary>
        public Guid? TemplateId { get; set; }

        /// <summary>
        /// Each collection starts empty, so readers can enumerate it without a null check unless a
        /// caller assigns null.
        /// </summary>
        public Dictionary<string, string> PropertyMapping { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> EnumNameMapping { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, CopyEmoSettingsAliasData> AliasMapping { get; set; } = new Dictionary<string, CopyEmoSettingsAliasData>();
        public Dictionary<string, string> ChangeSource { get; set; } = new Dictionary<string, string>();

        public CopyEmoSettingsOtherSettings Settings { get; set; } = new CopyEmoSettingsOtherSettings();

    }
}

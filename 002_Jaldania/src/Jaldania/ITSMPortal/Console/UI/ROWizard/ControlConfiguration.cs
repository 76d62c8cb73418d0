/*
 * Keeps one question's settings as child elements of a "Configuration" element's "Data" child,
 * written in invariant-culture text and read back by type. The constructor uses the question's own
 * Configuration child, so SetValue edits that tree in place. If there is no such child it creates
 * an empty, detached element, so later calls always have an element. GetValue finds
 * Data/propertyName, parses its text for the requested type, and logs parse failures through the
 * trace helper. On a failed or missing read it falls back to null or the supplied default.
 * SetValue creates Data on demand and adds, updates or removes the named child, and ToXml
 * serializes the result.
 */
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System.Xml.Linq;
using System.ComponentModel;
using Jaldania.Tracing;
using System.Globalization;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard {
	public class ControlConfiguration  : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Names of configuration entries; passed as propertyName, each becomes an element name
        /// under Data.
        /// </summary>
        public const string DefaultValueProperty = "DefaultValue";
        public const string IsShowTimePickerProperty = "IsShowTimePicker";
        public const string IsDefaultValueExactProperty = "IsDefaultValueExact";
        public const string IsDefaultValueRelativeProperty = "IsDefaultValueRelative";
        public const string IsExpandByDefaultProperty = "IsExpandByDefault";
        public const string IsDoNotPreloadProperty = "IsDoNotPreload";
        public const string IsSetCurrentUserAsDefaultValueProperty = "IsSetCurrentUserAsDefaultValue";
        public const string IsAddToUserInputAndRelationships = "IsAddToUserInputAndRelationships";
        public const string IsHideSearchBar = "IsHideSearchBar";
        public const string InstancePickerCustomView = "InstancePickerCustomView";
        public const string IsClearAndHideSearch = "IsClearAndHideSearch";
        public const string UsePaging = "UsePaging";
        public const string AutoAddWithOneInstance = "AutoAddWithOneInstance";
        public const string IsRenderStringsAsHtml = "IsRenderStringsAsHtml";
        public const string IsNoUserInput = "IsNoUserInput";
        

		/// <summary>
		/// Set by the constructor to a non-null element and never reassigned, so every later member
		/// can use it directly.
		/// </summary>
		private XElement xConfiguration;

		public ControlConfiguration(XElement xQuestion) {
			if (xQuestion != null) {
				this.xConfiguration = xQuestion.Element("Configuration");
			}
			if (this.xConfiguration == null) {
				this.xConfiguration = new XElement(XName.Get("Configuration"));
			}
		}

        /// <summary>
        /// Each recognized type has its own parse. Integers, doubles, decimals and dates use the
        /// invariant culture, matching the text SetValue writes, so a stored "3.5" read as double
        /// gives 3.5 whatever the UI culture. Enums are parsed by name, and any other type goes
        /// through Convert.ChangeType.
        /// </summary>
        public T GetValue<T>(string propertyName, T defaultValue = default(T) ) {
            using (TraceHelper trace = new TraceHelper(true)) {
                if (this.xConfiguration != null) {
                    var data = this.xConfiguration.Element("Data");
                    if (data != null && data.Element(propertyName) != null) {
                        String strValue = data.Element(propertyName).Value;

                        try {
                            if ((typeof(T)) == typeof(String)) {
                                return (T)Convert.ChangeType(strValue, typeof(T));
                            } else if ((typeof(T)) ==typeof(Guid)) {
                                return (T)Convert.ChangeType(new Guid(strValue), typeof(T));
                            } else if (typeof(T) == typeof(Guid?))
                            {
                                // Nullable targets box the parsed value and unbox it to T, because
                                // Convert.ChangeType cannot convert to a Nullable<T> type; a boxed
                                // Guid unboxes to Guid? directly.
                                return (T)(object) (new Guid(strValue));
                            } else if ((typeof(T)) == typeof(bool))
                            {
                                return (T)Convert.ChangeType(bool.Parse(strValue), typeof(T));
                            }
                            else if (typeof(T) == typeof(bool?))
                            {
                                return (T)(object)(bool.Parse(strValue));
                            }
                            else if ((typeof(T)) == typeof(int))
                            {
                                return (T)Convert.ChangeType(int.Parse(strValue, CultureInfo.InvariantCulture), typeof(T));
                            }
                            else if ((typeof(T)) == typeof(int?))
                            {
                                return (T)(object)(int.Parse(strValue, CultureInfo.InvariantCulture));
                            }
                            else if ((typeof(T)) == typeof(double))
                            {
                                return (T)Convert.ChangeType(double.Parse(strValue, CultureInfo.InvariantCulture), typeof(T));
                            }
                            else if ((typeof(T)) == typeof(double?))
                            {
                                return (T)(object)(double.Parse(strValue, CultureInfo.InvariantCulture));
                            }
                            else if ((typeof(T)) == typeof(decimal))
                            {
                                return (T)Convert.ChangeType(decimal.Parse(strValue, CultureInfo.InvariantCulture), typeof(T));
                            }
                            else if ((typeof(T)) == typeof(decimal?))
                            {
                                return (T)(object)(decimal.Parse(strValue, CultureInfo.InvariantCulture));
                            }
                            else if ((typeof(T)) == typeof(DateTime))
                            {
                                // DateTime and DateTime? share this path, since a boxed DateTime
                                // unboxes to either.
                                return (T)(object)(DateTime.Parse(strValue, CultureInfo.InvariantCulture));
                            }
                            else if ((typeof(T)) == typeof(DateTime?))
                            {
                                return (T)(object)(DateTime.Parse(strValue, CultureInfo.InvariantCulture));
                            }
                            else if (typeof(T).BaseType == typeof(Enum)) {
                                // Enum.Parse accepts a member name or a numeric string, matching
                                // names case-sensitively.
                                return (T)Enum.Parse(typeof(T), strValue);
                            }
                            else
                            {
                                return (T)Convert.ChangeType(strValue, typeof(T));
                            }



                        }  catch (Exception ex) {
                            // A malformed value, such as "abc" for int, is logged and not
                            // rethrown. Control then falls through to the missing-value handling
                            // below, so callers see the same result as for an absent entry.
                            trace.WriteError(ex, "Unable to parse value '{0}' of type '{1}'", strValue, typeof(T).FullName);
                        }
                        
                    }
               }
                // Return nullable types correctly if value not found
                if (IsNullableType(typeof(T)))
                {
                    if (typeof(T) == typeof(int?)) return (T)(object)null;
                    if (typeof(T) == typeof(bool?)) return (T)(object)null;
                    if (typeof(T) == typeof(Guid?)) return (T)(object)null;
                }
                return defaultValue;
                

            }
        }

        /// <summary>
        /// True only for closed Nullable&lt;T&gt; types such as int?, not for reference types.
        /// </summary>
        private bool IsNullableType(Type type)
        {
            return type.IsGenericType
                && (type.GetGenericTypeDefinition() == typeof(Nullable<>));
        }


        /// <summary>
        /// Dates, ints, doubles and decimals become invariant-culture strings so GetValue parses
        /// them back. Other values are stored through ToString, so true is stored as "True", which
        /// bool.Parse accepts. A null value, or DateTime.MinValue, removes the entry instead of
        /// storing it.
        /// </summary>
        public void SetValue(string propertyName, object value) {
			object newValue =value;

            
			if (value is DateTime) {
                // DateTime.MinValue acts as the empty-date marker: it maps to null, so the entry
                // is deleted.
                if ((DateTime)value == DateTime.MinValue) {
                    newValue = null;
                } else {
                    newValue = ((DateTime)value).ToString(CultureInfo.InvariantCulture);
                }
			} else if (value is Int32) {
                newValue = ((int)value).ToString(CultureInfo.InvariantCulture);
            } else if (value is Double) {
                newValue = ((double)value).ToString(CultureInfo.InvariantCulture);
            } else if (value is Decimal) {
                newValue = ((decimal)value).ToString(CultureInfo.InvariantCulture);
            }

            // Data is created before the branches below so they can chain Element("Data") without
            // null checks; even a removal therefore leaves an empty Data element behind.
            if (this.xConfiguration.Element("Data") == null) {
                this.xConfiguration.Add(new XElement(XName.Get("Data")));
            }
            if (newValue == null) {
                if (this.xConfiguration.Element("Data").Element(propertyName) != null) {
                    this.xConfiguration.Element("Data").Element(propertyName).Remove();
                }
            } else if (this.xConfiguration.Element("Data").Element(propertyName) == null) {
                
                // An absent entry is appended as a new child, and an existing one has its text
                // replaced in the next branch, so a name never appears twice through this method.
                this.xConfiguration.Element("Data").Add(new XElement(XName.Get(propertyName), newValue.ToString()));
            } else {
                this.xConfiguration.Element("Data").Element(propertyName).Value = newValue.ToString();
            }

        }

        /// <summary>
        /// Serializes only the Configuration element and its Data children, not the enclosing
        /// question element.
        /// </summary>
        public string ToXml() {
            return xConfiguration.ToString();
        }



        
    }
}

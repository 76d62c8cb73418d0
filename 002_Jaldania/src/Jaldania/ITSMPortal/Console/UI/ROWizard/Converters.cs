/*
 * WPF value converters for a request offering wizard, each turning bound data into what a view
 * shows. They sort property templates by name and pick the questions that come before, or after, a
 * given question by SequenceId. They also read a list configuration Guid from a control, look up a
 * management pack class by name, and flatten an object template tree into an indented list. The
 * rest filter output tokens that can map onto a property type and look up the text mapped to a
 * property template. The converters share no state, and each ConvertBack either throws
 * NotImplementedException or returns null, so they only serve one-way bindings.
 */
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Core.SdkUtilities;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    /// <summary>
    /// Turns a collection of PropertyTemplate into a new collection ordered by DisplayName.
    /// </summary>
    public class SortPropertiesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other value, null included, goes back unchanged through the final return. The
            // source collection is left as it is, and OrderBy is stable, so templates with equal
            // names keep their input order.
            if (value is ObservableCollection<PropertyTemplate>)
            {
                // Sort the list of Properties before returning them back 
                return new ObservableCollection<PropertyTemplate>((value as ObservableCollection<PropertyTemplate>).OrderBy(prop => prop.DisplayName));
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Expects two bound values: the questions of a page and the current question.
    /// </summary>
    public class PrevisionQuestionsConverter : IMultiValueConverter
    {
        /// <summary>
        /// Provisioning questions logic
        /// </summary>
        public static ObservableCollection<ExtendedQuestion> GetProvisionQuestions(ObservableCollection<ExtendedQuestion> currentList, ExtendedQuestion currentQuestion)
        {
            // A fresh collection is returned even when nothing qualifies, so callers get an empty
            // list rather than null.
            ObservableCollection<ExtendedQuestion> returnList = new ObservableCollection<ExtendedQuestion>();

            // Return all questions from the page that are located before the current questions in that page
            foreach (ExtendedQuestion tmp in currentList)
            {
                // The comparison is strict, so the current question and any question sharing its
                // SequenceId are left out. With SequenceIds 4, 1, 3, 2 and a current question of
                // 3, the result is 1, 2 in input order, because no sorting is done.
                if (tmp.BaseQuestion.SequenceId < currentQuestion.BaseQuestion.SequenceId)
                {
                    returnList.Add(tmp);
                }
            }

            return returnList;
        }


        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A value count other than two, or values of other types, yields null. In WPF this
            // includes a source that is still unset, since DependencyProperty.UnsetValue matches
            // neither type.
            if (values.Length == 2)
            {
                if (values[0] is ObservableCollection<ExtendedQuestion> && values[1] is ExtendedQuestion)
                {
                    ObservableCollection<ExtendedQuestion> currentList = values[0] as ObservableCollection<ExtendedQuestion>;
                    ExtendedQuestion currentQuestion = values[1] as ExtendedQuestion;
                  
                    return GetProvisionQuestions(currentList, currentQuestion);
                }
            }

            
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the current question followed by the questions after it, up to the next page break
    /// or repeating table.
    /// </summary>
    public class RONextQuestionsConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 2)
            {
                if (values[0] is ObservableCollection<ExtendedQuestion> && values[1] is ExtendedQuestion)
                {
                    // List to return
                    ObservableCollection<ExtendedQuestion> returnList = new ObservableCollection<ExtendedQuestion>();

                    // Incoming Roarchestration list
                    ObservableCollection<ExtendedQuestion> currentList = values[0] as ObservableCollection<ExtendedQuestion>;

                    // Incoming current displayed question
                    ExtendedQuestion currentQuestion = values[1] as ExtendedQuestion;

                    // Sort the list
                    currentList = new ObservableCollection<ExtendedQuestion>(
                          from q in currentList where q.BaseQuestion.SequenceId >= currentQuestion.BaseQuestion.SequenceId orderby q.BaseQuestion.SequenceId select q);

                    // The current question is added even when it is itself a page break or
                    // repeating table; only the other questions can end the loop, and the one that
                    // does is not added. With SequenceIds 3 (current), 4, 5 (page break), 6, the
                    // result is 3, 4. A different question with the same SequenceId as the current
                    // one is checked and added like any later question.
                    foreach (ExtendedQuestion tmp in currentList)
                    {
                        // Skip the first question.. (because it is the same than current one..)
                        if (tmp != currentQuestion)
                        {
                            if (tmp.IsPageBreak)
                            {
                                // Break the loop if we find a pageBreak
                                break;
                            }

                            if (tmp.IsRepeatingTable)
                            {
                                // Break the loop if we find a RepeatingTable
                                break;
                            }
                        }
                        // Add all other questions..
                        returnList.Add(tmp);
                    }

                    // Return the list
                    return returnList;
                }
            }
            // Otherwise return null
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Produces the Guid used to configure a list control, preferring the first addressable output
    /// over the first output token.
    /// </summary>
    public class MPListConfigurationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Guid retValue = Guid.Empty;

            if (value is ControlObject)
            {
                var control = value as ControlObject;

                // The metadata string is parsed with the Guid constructor, which throws
                // FormatException if the text is not in a Guid format.
                if (control.AddressableOutputs.Length > 0 && (!string.IsNullOrEmpty(control.AddressableOutputs[0].OutputTypeMetadata)))
                {
                    retValue = new Guid(control.AddressableOutputs[0].OutputTypeMetadata);
                }
                else if (control.OutputTokens.Count > 0)
                {
                    // Used only when there is no usable addressable output metadata and at least
                    // one output token exists.
                    retValue = control.OutputTokens[0].BoundEnumId;
                }
            }

            // Guid.Empty comes back when the value is not a ControlObject or neither source yields
            // an id.
            return retValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves a management pack class name to its class data item through an SDK data access
    /// query.
    /// </summary>
    public class ClassNameToClassConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Prepare Query
            DataAccessQuery query = new DataAccessQuery();

            Dictionary<string, object> criteria = new Dictionary<string, object>();
            // The direct string cast throws InvalidCastException for a non-string value, while a
            // null value passes through into the criteria.
            criteria.Add("ManagementPackClassName", (string)value);

            // Execute Query
            IList<IDataItem> mpClasses = query.QueryAdapter(criteria, null, typeof(ManagementPackClassAdapter), ManagementPackClassAdapter.AdapterName);

            // When the query returns several classes, only the first is used; no match gives null.
            if (mpClasses != null && mpClasses.Count > 0)
                return mpClasses[0];

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Flattens the tree under the first ObjectTemplate of a collection into a single list,
    /// indenting each display name by depth.
    /// </summary>
    public class ObjectTemplateTreeToListConverter : IValueConverter
    {
        /// <summary>
        /// Indentation added per tree level.
        /// </summary>
        private const string prefix = "  ";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ObservableCollection<ObjectTemplate> resultList = new ObservableCollection<ObjectTemplate>();
            if (value is ObservableCollection<ObjectTemplate>)
            {
                // Only the first template is treated as the root; any others in the collection are
                // ignored. An empty collection or another value type gives an empty list.
                ObjectTemplate tmpObject = (value as ObservableCollection<ObjectTemplate>).FirstOrDefault();                
                if (tmpObject != null)
                {
                    resultList.Add(tmpObject);
                    AddChildItems(resultList, tmpObject, prefix);
                }
            }
            return resultList;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private void AddChildItems(ObservableCollection<ObjectTemplate> list, ObjectTemplate templateObject, string prefixToadd)
        {
            foreach (var child in templateObject.Children)
            {
                // The prefix is written into the child objects' own DisplayName, not into a copy.
                child.DisplayName = prefixToadd + child.DisplayName;
                list.Add(child);
                // Depth-first pre-order: each child is followed by its own descendants before its
                // next sibling. A root R with child C and grandchild G gives R, "  C", "    G",
                // because the prefix gains two spaces per level.
                AddChildItems(list, child, prefixToadd + prefix);
            }
        }
    }

    /// <summary>
    /// Keeps the output tokens that can be mapped onto the property described by the second bound
    /// value, read through its "Type" and "EnumType" fields.
    /// </summary>
    public class CanMapPropertiesConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            List<QuestionOutputToken> returnList = new List<QuestionOutputToken>();

            if (values.Length == 2 && values[0] is ObservableCollection<QuestionOutputToken> && values[1] is IDataItem)
            {
                var OutputTokens = values[0] as ObservableCollection<QuestionOutputToken>;
                var Type = values[1] as IDataItem;

                foreach (var tmp in OutputTokens)
                {
                    // These tokens are kept whatever the property type, as long as they are marked
                    // Mappable.
                    if ((tmp.Mappable) && (tmp.TokenSource is Question) && ((tmp.TokenSource as Question).SequenceId < 0))
                    {
                        // Special case for ID_ATTACHED_CONFIG_ITEMS mapping
                        returnList.Add(tmp);
                    }
                    else if ((ManagementPackEntityPropertyTypes)Type["Type"] == ManagementPackEntityPropertyTypes.@enum)
                    {
                        // Special case for Enumeration
                        // Map to all enums if the property is of type enum but no binding enum is set.. Otherwise the root enum has to match!
                        if (tmp.BoundEnumId.Equals(Guid.Empty))
                        {
                            // With no bound enumeration, the token qualifies on the same type
                            // check used for any other property.
                            if (tmp.CanMapToType((ManagementPackEntityPropertyTypes)Type["Type"])) returnList.Add(tmp);
                        }
                        else
                        {
                            // Get the target enum
                            var enumItem = ConsoleContextHelper.Instance.GetEnumeration(tmp.BoundEnumId);
                            // Walks the Parent links up to the root enumeration. A token bound to
                            // child B under root A therefore matches a property whose EnumType is
                            // A.
                            while(enumItem["Parent"] != null)
                            {
                                enumItem =(IDataItem)enumItem["Parent"];
                            }

                            if ((Guid)(Type["EnumType"] as IDataItem)["Id"] == (Guid)enumItem["Id"]) returnList.Add(tmp);
                        }
                    }
                    else if (tmp.CanMapToType((ManagementPackEntityPropertyTypes)Type["Type"]))
                    {
                        returnList.Add(tmp);
                    }

                }
            }
            // Always a list: it is empty when the inputs do not match the expected types or no
            // token qualifies.
            return returnList;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Looks up the text mapped to a property template in a template-to-string dictionary.
    /// </summary>
    public class MultiMappedQuestionConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The "as" test also rejects a null second value, so the lookup never receives a null
            // key.
            if (values.Length == 2 && values[0] is Dictionary<PropertyTemplate, string>
                                   && (values[1] as PropertyTemplate) != null)
            {

               Dictionary<PropertyTemplate, string> Mapping = (values[0] as Dictionary<PropertyTemplate, string>);
               PropertyTemplate Template = values[1] as PropertyTemplate;

                // The key test uses PropertyTemplate's own equality, and an unmapped template
                // falls through to null instead of throwing KeyNotFoundException.
                if (Mapping.ContainsKey(Template))
                {
                    return Mapping[Template];
                }
            }
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {   
            return null;
        }
    }
}

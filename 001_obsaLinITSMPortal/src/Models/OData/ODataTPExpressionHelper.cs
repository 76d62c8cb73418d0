/*
 * Turns an OData order-by string into sort settings for one management pack type projection, in
 * one of two forms: an XML sort document built from a template, or a dictionary that maps property
 * paths to directions. The constructor builds an EDM model over the projection, and both parsing
 * methods resolve each order-by term through that model. A term resolves to its declaring type's
 * full path when that type is an EdmEmoDataType, and to the bare property name otherwise.
 * GetSortProperties falls back to a plain comma-split parser when the value contains "|" or when
 * OData parsing throws.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.OData;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.Data.Edm.Annotation;
using Microsoft.Data.OData;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace obsaLin.ITSMPortal.Models.OData
{
	public class ODataTPExpressionHelper : ODataExpressionHelper
	{
		private SingleValueNode expression;
		private ManagementPackTypeProjection typeProjection;

		public ODataTPExpressionHelper(ManagementPackTypeProjection typeProjection)
		{
			// Both the base-class field and this class's own field refer to the same projection,
			// and BuildSortExpression later hands typeProjection to the XML helper.
			this.targetClassOrTypeprojection = this.typeProjection = typeProjection;
			this.model = new obsaLin.ITSMPortal.OData.ODataEMOModel(typeProjection);
		}

		public string BuildSortExpression(string orderByValue)
		{
			using (Tracer tracer = new Tracer("BuildSortExpression"))
			{
				// remove spaces from property values
				string cleanorderByValue = EdmEmoDataType.EscapePropertyName(orderByValue);

				// The parser returns a linked chain of clauses, and the loop below reaches each
				// later term through ThenBy.
				OrderByClause orderby = ODataUriParser.ParseOrderBy(cleanorderByValue, model, model.EdmType);

				XmlDocument emptysql = new XmlDocument();
				// The template's first child is the container that receives every sort property
				// element.
				emptysql.LoadXml(Constants.EmpltySorting);

				XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(emptysql.NameTable);
				xmlnsManager = new XmlNamespaceManager(emptysql.NameTable);
				xmlnsManager.AddNamespace("x", Constants.CoreSortNamespace);

                for (; orderby != null; orderby = orderby.ThenBy)
                {
                    // Terms that are not plain property accesses are skipped without any trace.
                    if (orderby.Expression.Kind == QueryNodeKind.SingleValuePropertyAccess)
                    {
                        SingleValuePropertyAccessNode prop = (SingleValuePropertyAccessNode)orderby.Expression;
                        string propPath = null;

                        if (prop.Property.DeclaringType is EdmEmoDataType)
                        {
                            propPath = (prop.Property.DeclaringType as EdmEmoDataType).FullPath;
                        }
                        else
                        {
                            propPath = prop.Property.Name;
                        }

                        // One unresolved term abandons the whole expression and returns an empty
                        // string, which also drops any terms already added to the document.
                        if (string.IsNullOrEmpty(propPath))
                        {
                            tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find property by order value '{0}'", orderByValue);
                            return "";
                        }

                        XmlElement sortPropertyElement = XmlHelper.Instance.GetSortPropertyElement(propPath, typeProjection, emptysql);

                        XmlAttribute sortDirection = emptysql.CreateAttribute("SortOrder");
                        sortDirection.Value = orderby.Direction.ToString();
                             sortPropertyElement.Attributes.Append(sortDirection);
                             
                             // The first element goes into the empty container, and later ones are
                             // placed after the existing children, so the XML order matches the
                             // order-by order.
                             if (emptysql.FirstChild.FirstChild == null)
                             {
                                 //first sorting elment add
                                 emptysql.FirstChild.AppendChild(sortPropertyElement);
                             }
                             else
                             {
                                 if (sortPropertyElement.Name == "GenericSortProperty")
                                 {
                                     emptysql.FirstChild.InsertAfter(sortPropertyElement, emptysql.FirstChild.LastChild);
                                 }
                                 else
                                 {
                                     //seconds sorting ele..., need to add to the End off the List
                                     emptysql.FirstChild.AppendChild(sortPropertyElement);
                                 }
                             }

                        tracer.WriteTrace(LogTraceLevel.Debug, "Sort expression: {0}", emptysql.InnerXml);
                    }
                }
                
                // If no term was a property access, the template is returned unchanged.
                return emptysql.OuterXml;

			}
		}

		public Dictionary<string, OrderByDirection> GetSortProperties(string orderByValue)
		{
			using (Tracer tracer = new Tracer())
			{
				Dictionary<string, OrderByDirection> result = new Dictionary<string, OrderByDirection>();

				// A value containing "|" never reaches the OData parser and goes straight to the
				// split parser.
				if(!string.IsNullOrEmpty(orderByValue) && orderByValue.Contains("|"))
				{
					return GetMultiBindingSortProperties(orderByValue);
				}

				try
				{

					OrderByClause orderby = ODataUriParser.ParseOrderBy(orderByValue, model, model.EdmType);

					for (; orderby != null; orderby = orderby.ThenBy)
					{
						if (orderby.Expression.Kind == QueryNodeKind.SingleValuePropertyAccess)
						{
							SingleValuePropertyAccessNode prop = (SingleValuePropertyAccessNode)orderby.Expression;
							string propPath;

							var declaringType = prop.Property.DeclaringType as EdmEmoDataType;

							if (declaringType != null)
							{
								propPath = declaringType.FullPath;
							}
							else
							{
								propPath = prop.Property.Name;
							}
                   // When a path repeats, the first direction is kept and later ones are ignored.
                   if (!result.ContainsKey(propPath))
							{
								result.Add(propPath, orderby.Direction);
							}
						}
					}
				}
				catch
				{
					tracer.WriteTrace(LogTraceLevel.Warn, "Unable to parse oder by " + orderByValue);
					// A parse failure is logged rather than thrown, and the raw value is reparsed
					// by splitting on commas.
					return GetMultiBindingSortProperties(orderByValue);
				}
				return result;
			}
		}

		private Dictionary<string, OrderByDirection> GetMultiBindingSortProperties(string orderByValue)
		{
			using (Tracer tracer = new Tracer())
			{
				Dictionary<string, OrderByDirection> result = new Dictionary<string, OrderByDirection>();
				// Example: "Title desc, Id" splits into "Title desc" and "Id", which yield Title
				// as Descending and Id as Ascending.
				string[] elements = orderByValue.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string element in elements)
				{
					string entry = element.Trim();
					OrderByDirection dir = OrderByDirection.Ascending;
					if (entry.EndsWith("desc", StringComparison.InvariantCultureIgnoreCase))
					{
						dir = OrderByDirection.Descending;
						// Removes the four suffix characters plus the one character before them,
						// so "Title desc" (10 characters) becomes "Title".
						entry = entry.Substring(0, entry.Length - 5);
					}
					// This check runs after the desc check and removes "asc" plus one preceding
					// character, so "Id asc" becomes "Id" with the direction left Ascending.
					if (entry.EndsWith("asc", StringComparison.InvariantCultureIgnoreCase))
					{
						dir = OrderByDirection.Ascending;
						entry = entry.Substring(0, entry.Length - 4);
					}
					// Duplicate entries keep the direction of their first occurrence.
					if (!result.ContainsKey(entry))
					{
						result.Add(entry, dir);
					}
				}
				return result;
			}
		}
	}
}

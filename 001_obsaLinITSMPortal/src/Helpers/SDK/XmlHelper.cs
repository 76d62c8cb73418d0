/*
 * Builds and rewrites Service Manager criteria and sorting XML (Microsoft.EnterpriseManagement)
 * for the portal's queries. Search text, key/value filters and token answers are written into a
 * criteria document that is given, or into Constants.EmpltyCriteria when none is. The methods find
 * the Criteria and Expression nodes through an "x" namespace prefix and wrap new SimpleExpression
 * elements around property elements. Dotted projection column names become Path[...] steps through
 * TryGetPathFromPropertyName, and callers fill its '{0:D}' placeholder with the property's class
 * Id. Custom IsInAdGroup and SupportGroupAssigmentExpression elements are replaced by In lists
 * built from Active Directory group membership and from objects read from the management group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    using obsaLin.ITSMPortal.Areas.EndUser.Models;
    using obsaLin.ITSMPortal.Helpers.API;
    using obsaLin.ITSMPortal.Models.Settings;
    using obsaLin.ITSMPortal.Shared.EMO;
    using obsaLin.ITSMPortal.Shared.Helpers;
    using obsaLin.ITSMPortal.Models.SDK;
    using System.DirectoryServices.AccountManagement;
    using System.DirectoryServices;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.XPath;
    using System.Security;
    using System.Xml.Linq;

    /// <summary>
    /// Helper reached through Instance or through its static members; the only field is the static
    /// instance, so no data is carried from one call to the next and every method works only on the
    /// document it loads or is handed.
    /// </summary>
    internal class XmlHelper
    {

        #region singleton
        /// <summary>
        /// Holds the one shared instance; it stays null until Instance is first read.
        /// </summary>
        private static XmlHelper _instance;
        public static XmlHelper Instance
        {
            get
            {
                // The instance is created on the first read, and every later read returns that
                // same object.
                if (_instance == null)
                {
                    _instance = new XmlHelper();
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Builds the simple expression element.
        /// </summary>
        /// <param name="xmlDoc">The XML document.</param>
        /// <param name="propertyElement">The property element.</param>
        /// <param name="searchString">The search string.</param>
        /// <returns>XMLElement</returns>
        public static XmlElement BuildSimpleExpressionElement(XmlDocument xmlDoc, XmlElement propertyElement, string searchString)
        {
            // Produces Expression/SimpleExpression with the property element on the left and the
            // search text on the right, all in the criteria namespace. The given property element
            // is appended here, and appending an element that already has a parent moves it, so
            // each property element should serve only one expression.
            var expression = xmlDoc.CreateElement("SimpleExpression", Constants.CoreCriteriaNamespace);
            var valueLeftExp = xmlDoc.CreateElement("ValueExpressionLeft", Constants.CoreCriteriaNamespace);
            valueLeftExp.AppendChild(propertyElement);
            expression.AppendChild(valueLeftExp);
            var expOperator = xmlDoc.CreateElement("Operator", Constants.CoreCriteriaNamespace);
            // A '%' anywhere in the text selects Like, otherwise Equal: "%abc%" from
            // InsertSearchString gives Like, while a plain pair value such as "Active" from
            // InsertSearchPairForTypeProjection gives Equal.
            if (searchString.Contains("%"))
            {
                expOperator.InnerText = "Like";
            }
            else
            {
                expOperator.InnerText = "Equal";
            }
            expression.AppendChild(expOperator);
            var valueRightExp = xmlDoc.CreateElement("ValueExpressionRight", Constants.CoreCriteriaNamespace);
            var valueElement = xmlDoc.CreateElement("Value", Constants.CoreCriteriaNamespace);
            // InnerText stores the text as character data, so '<' or '&' in the search text is
            // escaped and never parsed as markup.
            valueElement.InnerText = searchString;
            valueRightExp.AppendChild(valueElement);
            expression.AppendChild(valueRightExp);
            // The SimpleExpression is wrapped in its own Expression element, so
            // AddExpressionsToDocument can append the result directly under an Or or use it as the
            // whole new condition.
            var parent = xmlDoc.CreateElement("Expression", Constants.CoreCriteriaNamespace);
            parent.AppendChild(expression);
            return parent;
        }

        public bool CheckCriteriaForTokens(string inputCriteria, Dictionary<Guid, Dictionary<string, string>> dependedData, string domainUserPair, ITSMPortalSettings portalSettings, out string parsedCriteria)
        {
            // Replaces token values in the criteria with the current user's name or with stored
            // answers, and returns whether every source token found an answer. dependedData is
            // keyed by a token's TokenSourceId, and each inner dictionary maps answer keys to
            // values. On a false return parsedCriteria still holds the document as far as it was
            // rewritten, with that token and every later one left unchanged.
            using (var tracer = new Tracer())
            {
                // Null or empty input is rejected with ArgumentNullException rather than returned
                // as it is.
                if (string.IsNullOrEmpty(inputCriteria))
                {
                    throw new ArgumentNullException("inputCriteria", "The input criteria to parse can't be empty string");
                }

                XmlDocument xmlDocCriteria = new XmlDocument();
                try
                {
                    // Malformed XML is logged with the full input and rethrown as a general
                    // Exception that carries the parser error as its inner exception.
                    xmlDocCriteria.LoadXml(inputCriteria);
                }
                catch (Exception ex)
                {
                    tracer.WriteTrace(LogTraceLevel.Error, "Unable to parse input criteria with tokens \r\n{0}", inputCriteria);
                    throw new Exception("Unable to parse input criteria with tokens", ex);
                }

                var nsMgr = new XmlNamespaceManager(xmlDocCriteria.NameTable);
                // The URI here has to match the criteria's namespace. Otherwise both XPath queries
                // below find nothing, and the input comes back re-serialized with a true result.
                nsMgr.AddNamespace("x", "http://Microsoft.EnterpriseManagement.Core.Criteria/");

                //Get all values of criteria xml
                var values = new List<XmlNode>(
                    xmlDocCriteria.SelectNodes("//x:ValueExpressionRight/x:Value", nsMgr).Cast<XmlNode>());

                // UserName children of custom IsInAdGroup elements are scanned as well, so a token
                // placed there is replaced in the same way as an ordinary comparison value.
                values.AddRange(xmlDocCriteria.SelectNodes("//x:IsInAdGroup/x:UserName", nsMgr).Cast<XmlNode>());

                // Finding no values is only logged; the loop then does nothing and the method
                // returns true.
                if (values.Count == 0)
                {
                    tracer.WriteTrace(LogTraceLevel.Info, "Unable to find Value elements in criteria\r\n{0}", inputCriteria);
                }
                foreach (XmlNode value in values)
                {
                    TokenInfo token;
                    var valueText = value.InnerText;
                    tracer.WriteTrace(LogTraceLevel.Debug, "Try to parse token '{0}'", valueText);

                    // Values that do not parse as a token are logged at Debug level and left
                    // untouched.
                    if (TokenInfo.TryParse(valueText, out token))
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Parsed token:\r\n\tTokenElement: {0}\r\n\tTokenId: {1}\r\n\tTokenSourceId: {2}\r\n\tValue: {3}", token.TokenElement, token.TokenId, token.TokenSourceId, token.Value);


                        // An empty source id marks a token filled from domainUserPair, not from
                        // dependedData.
                        if (token.TokenSourceId == Guid.Empty)
                        {
                            string[] resultTokens = domainUserPair.Split('\\');
                            if (resultTokens != null && resultTokens.Length == 2)
                            {
                                // Replace swaps only the token text, so surrounding characters
                                // such as '%' wildcards stay in the value.
                                value.InnerText = value.InnerText.Replace(token.TokenElement, resultTokens[1]);
                                parsedCriteria = xmlDocCriteria.OuterXml;
                                continue;
                            }
                            else
                            {
                                tracer.WriteTrace(LogTraceLevel.Error, "The user's identity name has wrong format: {0}", domainUserPair);
                                continue;
                            }
                        }
                        else
                        {
                            // A source token with no answer data at all ends the walk at once with
                            // false; values after it are not examined.
                            if (dependedData == null || dependedData.Count == 0)
                            {
                                tracer.WriteTrace(LogTraceLevel.Warn, "answerInfos is null for token {0}", token.TokenElement);
                                parsedCriteria = xmlDocCriteria.OuterXml;
                                return false;
                            }
                            else
                            {
                                // Keys in a dictionary are unique, so SingleOrDefault acts as a
                                // lookup here. A missing key gives a default pair whose Value is
                                // null, which leads to the "no answer" branch below.
                                var forToken = dependedData.SingleOrDefault((a) => a.Key == token.TokenSourceId).Value;

                                if (forToken != null && forToken.Count > 0)
                                {
                                    tracer.WriteTrace(LogTraceLevel.Debug, "answersDictionary count: {0}", forToken.Count);
                                    // The first stored value is the candidate. It is written only
                                    // when the inner dictionary holds exactly one entry, as the
                                    // count check further down shows.
                                    var forReplace = forToken.Values.FirstOrDefault();

                                    // Empty answers get a default that depends on the token type:
                                    // a List Item becomes the Guid.Empty string and a True / False
                                    // becomes "False", so neither kind leaves an empty comparison
                                    // value. Other types keep their empty text.
                                    if (token.TokenId == "List Item")
                                    {
                                        if (string.IsNullOrEmpty(forReplace))
                                        {
                                            forReplace = Guid.Empty.ToString();
                                        }
                                    }
                                    else if (token.TokenId == "True / False")
                                    {
                                        if (string.IsNullOrEmpty(forReplace))
                                        {
                                            forReplace = "False";
                                        }
                                    }
                                    else if (token.TokenId == "Date")
                                    {
                                        // An empty date is left empty. A non-empty one has to be a
                                        // UTC value ending in 'Z', or NotSupportedException is
                                        // thrown.
                                        if (!string.IsNullOrEmpty(forReplace))
                                        {
                                            // according to new json only UTC values supported
                                            if (!forReplace.EndsWith("Z"))
                                            {
                                                throw new NotSupportedException(string.Format("Only UTC datetime values supported for tokens. Got value: {0}", forToken));
                                            }

                                            // DateTime.Parse turns a 'Z' value into local time,
                                            // and ToUniversalTime below brings it back to UTC
                                            // before it is formatted. With no culture configured,
                                            // the text uses the en-US (LCID 1033) general pattern:
                                            // month/day/year followed by 12-hour time.
                                            DateTime dateValue = DateTime.Parse(forReplace);

                                            // check audiance culture info to be diferent from ITSMPortalSettings
                                            if (string.IsNullOrEmpty(portalSettings.ScsmServerCultureInfo))
                                            {
                                                // replace by C# to SCSM use CultureInfo(1033)
                                                forReplace = dateValue.ToUniversalTime().ToString(new System.Globalization.CultureInfo(1033));
                                            }
                                            else
                                            {
                                                // A configured ScsmServerCultureInfo replaces the
                                                // en-US pattern. The name has to be one that
                                                // CultureInfo accepts, or the constructor throws and
                                                // the whole call fails.
                                                forReplace = dateValue.ToUniversalTime().ToString(new System.Globalization.CultureInfo(portalSettings.ScsmServerCultureInfo));
                                            }
                                        }
                                    }

                                    // With more than one entry, the value is taken by the token's
                                    // TokenId key, so the inner dictionary has to contain that
                                    // key. The type defaults chosen above are used only on the
                                    // single-entry path.
                                    if (forToken.Count == 1)
                                    {
                                        tracer.WriteTrace(LogTraceLevel.Debug, "Replace '{0}' with '{1}'", token.TokenElement, forReplace);
                                        value.InnerText = value.InnerText.Replace(token.TokenElement, forReplace);
                                    }
                                    else
                                    {
                                        tracer.WriteTrace(LogTraceLevel.Debug, "Replace '{0}' with '{1}'", token.TokenElement, forToken[token.TokenId]);
                                        value.InnerText = value.InnerText.Replace(token.TokenElement, forToken[token.TokenId]);
                                    }
                                }
                                else
                                {
                                    // An empty or absent answer dictionary for this source also
                                    // ends processing with false.
                                    tracer.WriteTrace(LogTraceLevel.Error, "There is no answer for token {0}", token.TokenElement);
                                    parsedCriteria = xmlDocCriteria.OuterXml;
                                    return false;
                                }
                            }
                        }
                    }
                    else
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "The value '{0}' is not a token ", valueText);
                    }
                }
            
                // Reached once every value has been replaced or skipped. The serialized document
                // goes back through parsedCriteria.
                parsedCriteria = xmlDocCriteria.OuterXml;
                return true;
            }
        }
        /// <summary>
        /// Modify criteria by changing custom elements to simples queries
        /// </summary>
        /// <param name="inputCriteria">Original criteria</param>
        /// <returns>Criteria with replaced custom criteria elements</returns>
        public string ParseCustomCriteriaElements(string inputCriteria, ISdkService sdkService)
        {
            // Expands each Expression/IsInAdGroup element into an In condition on object Id. The
            // named account is looked up in the domain and its nested groups are collected.
            // Matching System.Domain.User objects are then read from the management group, and
            // their Ids become the In values. An optional Path child makes the In compare the Id
            // of a related object instead of the context object's own Id.
            using (var tracer = new Tracer())
            {
                // Null or empty input is passed back unchanged, whereas CheckCriteriaForTokens
                // throws for it.
                if (string.IsNullOrEmpty(inputCriteria))
                {
                    return inputCriteria;
                }

                XmlDocument xmlDocCriteria = new XmlDocument();
                try
                {
                    xmlDocCriteria.LoadXml(inputCriteria);
                }
                catch (Exception ex)
                {
                    tracer.WriteTrace(LogTraceLevel.Error, "Unable to parse input criteria with tokens \r\n{0}", inputCriteria);
                    throw new Exception("Unable to parse input criteria with tokens", ex);
                }
                var nsMgr = new XmlNamespaceManager(xmlDocCriteria.NameTable);
                nsMgr.AddNamespace("x", "http://Microsoft.EnterpriseManagement.Core.Criteria/");

                //inert custom criteria tags 'IsInAdGroup'
                XmlNodeList instertCriteNodes = xmlDocCriteria.SelectNodes("//x:Expression/x:IsInAdGroup", nsMgr);

                // Each element's parent Expression is rewritten in place, so the returned XML
                // holds In conditions where the custom elements stood.
                foreach (XmlNode nodeInsert in instertCriteNodes)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Try to process custom element 'IsInAdGroup':\r\n{0}", nodeInsert.OuterXml);
                    // get data parameters: UserName and Path
                    XmlNode nodeUsername = nodeInsert.SelectSingleNode("x:UserName", nsMgr);
                    // A missing UserName aborts the whole call, while a missing Path only selects
                    // the plain Id form of the replacement.
                    if (nodeUsername == null)
                    {
                        tracer.WriteTrace(LogTraceLevel.Error, "UserName node is not found in:\r\n{0}", nodeInsert.OuterXml);
                        throw new Exception("Unable to parse custom criteria element 'IsInAdGroup': UserName node is not found");
                    }

                    tracer.WriteTrace(LogTraceLevel.Debug, "UserName Value: '{0}'", nodeUsername.InnerText);
                    // Leading and trailing '%' are stripped so that a value written for Like
                    // matching still names one account; "%user1%" becomes "user1".
                    nodeUsername.InnerText = nodeUsername.InnerText.Trim('%');


                    XmlNode nodePath = nodeInsert.SelectSingleNode("x:Path", nsMgr);
                    if (nodePath == null)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Path node is not found in:\r\n{0}", nodeInsert.OuterXml);
                    }
                    
                    // search groups
                    String strGroupByNameCriteriaTemplate = @"<Expression><SimpleExpression>
          <ValueExpressionLeft>
            <Property>$Context/Property[Type='System!System.Domain.User']/UserName$</Property>
          </ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight>
            <Value>{0}</Value>
          </ValueExpressionRight>
        </SimpleExpression></Expression>";
                    // The outer query keeps objects whose ObjectStatus differs from the fixed
                    // status Id and that match any of the per-group expressions placed in {0}.
                    // Each of those expressions, from strGroupByNameCriteriaTemplate above, is one
                    // Equal comparison on UserName. The braces around the status Id are doubled
                    // because this text goes through string.Format.
                    String strGroupCriteria = @"<Criteria  xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
<Reference Id='System.Library' Version='7.5.0.0' PublicKeyToken='31bf3856ad364e35' Alias='System' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft>
            <Property>$Context/Property[Type='System!System.ConfigItem']/ObjectStatus$</Property>
          </ValueExpressionLeft>
          <Operator>NotEqual</Operator>
          <ValueExpressionRight>
            <Value>{{47101e64-237f-12c8-e3f5-ec5a665412fb}}</Value>
          </ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <Or>
         {0}
        </Or>
       </Expression>
    </And>
  </Expression>
</Criteria>";
                    // strGroupReplaceCustom compares the object's own Id. strGroupReplace below
                    // puts the Path text on GenericProperty, so the Id of the object reached
                    // through that path is compared instead.
                    String strGroupReplaceCustom = @"
        <In>
              <GenericProperty>Id</GenericProperty>
              <Values>
                {0}
              </Values>
            </In>
      ";
                    String strGroupReplace = @"
                            <In>
                                  <GenericProperty Path=""{0}"">Id</GenericProperty>
                                  <Values>
                                    {1}
                                  </Values>
                                </In>
                          ";
                    
                    // The account is searched in the domain of the process identity,
                    // Environment.UserDomainName, by SAM account name.
                    PrincipalContext ctx = new PrincipalContext(ContextType.Domain, Environment.UserDomainName);
                    tracer.WriteTrace(LogTraceLevel.Debug, "Try to find group by username '{0}'", nodeUsername.InnerText);
                    UserPrincipal oUserPrincipal = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, nodeUsername.InnerText);
                    // An account that cannot be found still produces an In, one holding only
                    // Guid.Empty, in place of the custom element.
                    if (oUserPrincipal == null)
                    {
                        // Setting InnerXml replaces every child of the enclosing Expression, so
                        // the IsInAdGroup element is removed together with any siblings it had.
                        if(nodePath!=null && string.IsNullOrEmpty(nodePath.InnerText) == false)
                            nodeInsert.ParentNode.InnerXml = string.Format(strGroupReplace, nodePath.InnerText, string.Format("<Value>{0}</Value>", Guid.Empty));
                        else
                            nodeInsert.ParentNode.InnerXml = string.Format(strGroupReplaceCustom, string.Format("<Value>{0}</Value>", Guid.Empty));

                    }
                    else
                    {
                        // The variable is declared as null first so that the lambda assigned below
                        // can call itself through it.
                        Func<Principal, List<Principal>> getGroupsRecursive = null;
                        tracer.WriteTrace(LogTraceLevel.Debug, "Adding groups recursive...");
                        // The walk follows nested membership depth first. Each group is listed
                        // and walked only once, even when reached through several parents.
                        var visitedGroups = new HashSet<string>();
                        getGroupsRecursive = (principal) =>
                        {
                            var groups = new List<Principal>();
                            // HashSet.Add returns false for a SID that is already present, so it
                            // serves as the filter. Repeats are dropped, and cycles in nested
                            // membership end.
                            var localGroups = principal.GetGroups().Where(g => visitedGroups.Add(g.Sid.Value)).ToList();
                            groups.AddRange(localGroups);
                            foreach (var localGroup in localGroups)
                            {
                                groups.AddRange(getGroupsRecursive(localGroup));
                            }
                            return groups;
                        };

                        // find in SCSM user groups
                        var usergroups = getGroupsRecursive(oUserPrincipal);
                        // Group names are compared with the UserName of System.Domain.User
                        // objects. SecurityElement.Escape keeps a name containing '&', '<' or
                        // quotes well-formed inside the template. With no groups, {0} receives an
                        // empty string and the Or has no children.
                        var sysDomainUserClass = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Domain_User];
                        string newCriteriaForGroups = string.Format(strGroupCriteria,
                            string.Join("", usergroups.Select(p => string.Format(strGroupByNameCriteriaTemplate, SecurityElement.Escape(p.Name))).ToArray())
                            );
                        tracer.WriteTrace(LogTraceLevel.Debug, "Full group criteria: {0}", newCriteriaForGroups);
                        // The criteria text is bound to the domain user class and to the
                        // management group before the reader is requested.
                        var emcGroups = new EnterpriseManagementObjectCriteria(newCriteriaForGroups, sysDomainUserClass, sdkService.MG);
                        var emoGroups = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(emcGroups, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All));
                        
                        // replace tag for criteria
                        String fullCriteriaForGroups = "";
                        // Every returned object contributes one Value element holding its Id, and
                        // the elements are separated by newlines.
                        if (nodePath != null && string.IsNullOrEmpty(nodePath.InnerText)==false)
                        {
                            fullCriteriaForGroups = string.Format(strGroupReplace, nodePath.InnerText, string.Join(Environment.NewLine, emoGroups.Select(emo => string.Format("<Value>{0}</Value>", emo.Id)).ToArray()));
                        }
                        else
                        {
                            fullCriteriaForGroups = string.Format(strGroupReplaceCustom, string.Join(Environment.NewLine, emoGroups.Select(emo => string.Format("<Value>{0}</Value>", emo.Id)).ToArray()));
                        }
                        tracer.WriteTrace(LogTraceLevel.Debug, "Full group criteria: {0}", fullCriteriaForGroups);
                        // The parent Expression now holds only the In condition.
                        nodeInsert.ParentNode.InnerXml = fullCriteriaForGroups;
                    }
                }
                // Returned after all custom elements are rewritten; input without any comes back
                // re-serialized but otherwise the same.
                return xmlDocCriteria.OuterXml;
            }
        }

        /// <summary>
        /// Gets the alias.
        /// </summary>
        /// <param name="xmlDocCriteria">The XML document criteria.</param>
        /// <param name="mp">The mp.</param>
        /// <returns>string</returns>
        /// <exception cref="System.Exception">Can't create alias for unsealed management pack '{mp.Name}'</exception>
        private string GetAlias(XmlDocument xmlDocCriteria, ManagementPack mp)
        {
            // Returns the alias under which a sealed management pack is referenced in the
            // criteria. When no Reference matches both Id and PublicKeyToken, a new one is
            // appended to the document root, with the pack name minus its dots as the alias, so
            // "System.Library" becomes "SystemLibrary". An existing Reference keeps whatever alias
            // it already has.
            var nsmgr = new XmlNamespaceManager(xmlDocCriteria.NameTable);
            nsmgr.AddNamespace("x", Constants.CoreCriteriaNamespace);
            // Unsealed packs are refused with an Exception. The search methods check Sealed before
            // calling; TryGetPathFromPropertyNameWithAlias does not.
            if (!mp.Sealed)
            {
                throw new Exception(string.Format("Can't create alias for unsealed management pack '{0}'", mp.Name));
            }
            var retVal = "";
            var xp = string.Format(@"x:Reference[@Id='{0}' and @PublicKeyToken='{1}']", mp.Name, mp.KeyToken);
            // Only direct children of the document's first node are searched, so that node has to
            // be the Criteria element.
            var nodes = xmlDocCriteria.FirstChild.SelectSingleNode(xp, nsmgr);
            System.Xml.XmlAttribute attr = null;
            if (nodes != null)
            {
                retVal = nodes.Attributes["Alias"].Value;
            }
            else
            {
                XmlNode cNode = xmlDocCriteria.CreateElement("Reference", nsmgr.LookupNamespace("x"));
                attr = xmlDocCriteria.CreateAttribute("Id");
                attr.Value = mp.Name;
                cNode.Attributes.Append(attr);
                attr = xmlDocCriteria.CreateAttribute("Version");
                attr.Value = mp.Version.ToString();
                cNode.Attributes.Append(attr);
                attr = xmlDocCriteria.CreateAttribute("PublicKeyToken");
                attr.Value = mp.KeyToken.ToString();
                cNode.Attributes.Append(attr);
                retVal = mp.Name.Replace(".", "");
                attr = xmlDocCriteria.CreateAttribute("Alias");
                attr.Value = retVal;
                cNode.Attributes.Append(attr);
                // The new Reference is appended after all existing children of the root, including
                // any Expression elements.
                xmlDocCriteria.FirstChild.AppendChild(cNode);
            }
            return retVal;
        }

        // Modifies the existing search in xml push in the properties searched with optional generic properties
        // this won't work with relationships

        /// <summary>
        /// Insert the search string.
        /// </summary>
        /// <param name="inputCriteria">The input criteria.</param>
        /// <param name="searchString">The search string.</param>
        /// <param name="propsForSearch">The props for search.</param>
        /// <param name="columns">The columns.</param>
        /// <returns>The due to insert the search string</returns>
        public string InsertSearchString(string inputCriteria, string searchString, Dictionary<string, ManagementPackProperty> propsForSearch, List<string> columns)
        {
            // Adds one Like condition per column, all OR-ed together and AND-ed with any existing
            // expression, each matching "%searchString%". For example, a Title column and a
            // generic column searched with "abc" give Or(Title Like "%abc%", generic Like
            // "%abc%"). Empty search text returns the input untouched, and empty input criteria
            // start from Constants.EmpltyCriteria.
            if (!string.IsNullOrEmpty(searchString))
            {
                //all of the doc manipulation wouldn't be necessary if the underlying SDK supported this
                XmlDocument xmlDocCriteria = new XmlDocument();
                xmlDocCriteria.LoadXml(string.IsNullOrEmpty(inputCriteria) ? Constants.EmpltyCriteria : inputCriteria);
                var nsMgr = new XmlNamespaceManager(xmlDocCriteria.NameTable);
                nsMgr.AddNamespace("x", Constants.CoreCriteriaNamespace);
                // get our criteria node as parent
                XmlNode criteriaNode = xmlDocCriteria.SelectSingleNode("//x:Criteria", nsMgr);
                List<XmlElement> propElements = new List<XmlElement>();

                foreach (string columnPropName in columns)
                {
                    // Non-generic columns have to be keys of propsForSearch, because the indexer
                    // throws for any other name.
                    if (!GenericPropertyHelper.IsGenericProperty(columnPropName))
                    {
                        string alias = null;
                        var prop = propsForSearch[columnPropName];
                        var columnProp = prop.ParentElement.GetManagementPack();
                        // Properties of sealed packs are written with an alias and names, as
                        // "$Context/Property[Type='Alias!Class']/Prop$". Unsealed ones are written
                        // with class and property Ids in Guid 'D' form, since GetAlias works only
                        // for sealed packs.
                        if (columnProp.Sealed)
                        {
                            alias = GetAlias(xmlDocCriteria, columnProp);
                        }
                        XmlElement property = xmlDocCriteria.CreateElement("Property", Constants.CoreCriteriaNamespace);
                        if (!string.IsNullOrEmpty(alias))
                        {
                            property.InnerText = string.Format("$Context/Property[Type='{0}!{1}']/{2}$",
                                alias, prop.ParentElement.Name, prop.Name);
                        }
                        else
                        {
                            property.InnerText = string.Format("$Context/Property[Type='{0:D}']/{1:D}$",
                                prop.ParentElement.Id, prop.Id);
                        }

                        propElements.Add(property);
                    }
                    else
                    {
                        // GenericProperty
                        XmlElement property = xmlDocCriteria.CreateElement("GenericProperty", Constants.CoreCriteriaNamespace);
                        // A generic property is named by its text alone, with no class reference.
                        property.InnerText = columnPropName;

                        propElements.Add(property);
                    }
                }
                // add our new Expression element to the existing code
                AddExpressionsToDocument(xmlDocCriteria, criteriaNode, propElements, string.Format("%{0}%", searchString));
                // columns must not be empty: AddExpressionsToDocument reads the first property
                // element whenever fewer than two are given.
                return xmlDocCriteria.OuterXml;
            }
            return inputCriteria;
        }

        /// <summary>
        /// Insert the filter string for type projection.
        /// </summary>
        /// <param name="inputCriteria">The input criteria.</param>
        /// <param name="searchString">The search string.</param>
        /// <param name="propsForSearch">The props for search.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="typeProjection">The type projection.</param>
        /// <returns>The due to insert the search string</returns>
        public string InsertSearchStringForTypeProjection(string inputCriteria, string searchString, Dictionary<string, ManagementPackProperty> propsForSearch, List<string> columns, ManagementPackTypeProjection typeProjection)
        {
            // Gives the same result as InsertSearchString, but columns may be dotted names through
            // the type projection, such as "Component.Property". TryGetPathFromPropertyName splits
            // each column into a Path prefix and its last segment. Non-generic columns that are
            // not keys of propsForSearch are skipped without a log entry.
            using (var tracer = new Tracer())
            {
                if (!string.IsNullOrEmpty(searchString))
                {
                    //all of the doc manipulation wouldn't be necessary if the underlying SDK supported this
                    XmlDocument xmlDocCriteria = new XmlDocument();
                    xmlDocCriteria.LoadXml(string.IsNullOrEmpty(inputCriteria) ? Constants.EmpltyCriteria : inputCriteria);
                    var nsMgr = new XmlNamespaceManager(xmlDocCriteria.NameTable);
                    nsMgr.AddNamespace("x", Constants.CoreCriteriaNamespace);
                    // get our criteria node as parent
                    XmlNode criteriaNode = xmlDocCriteria.SelectSingleNode("//x:Criteria", nsMgr);
                    List<XmlElement> propElements = new List<XmlElement>();

                    foreach (string columnPropName in columns)
                    {
                        // Check for path to property
                        string propName;
                        ITypeProjectionComponent projComponent;
                        // For an undotted name the path is empty and propName equals the column
                        // name.
                        string path = TryGetPathFromPropertyName(columnPropName, typeProjection, xmlDocCriteria, out propName, out projComponent);
                        // if path is available
                        bool pathIsAvaialble = !string.IsNullOrEmpty(path);

                        if (!GenericPropertyHelper.IsGenericProperty(propName))
                        {
                            if (propsForSearch.Keys.Contains(columnPropName))
                            {

                                var prop = propsForSearch[columnPropName];
                                string alias = null;
                                var columnProp = prop.ParentElement.GetManagementPack();
                                if (columnProp.Sealed)
                                {
                                    alias = GetAlias(xmlDocCriteria, columnProp);
                                }
                                XmlElement property = xmlDocCriteria.CreateElement("Property", Constants.CoreCriteriaNamespace);
                                // Without a path, the alias-or-Id forms of InsertSearchString are
                                // used unchanged.
                                if (!pathIsAvaialble)
                                {
                                    if (!string.IsNullOrEmpty(alias))
                                    {
                                        property.InnerText = string.Format("$Context/Property[Type='{0}!{1}']/{2}$",
                                            alias, prop.ParentElement.Name, prop.Name);
                                    }
                                    else
                                    {
                                        property.InnerText = string.Format("$Context/Property[Type='{0:D}']/{1:D}$",
                                            prop.ParentElement.Id, prop.Id);
                                    }
                                }
                                else
                                {
                                    string strTemplate = "";
                                    if (!string.IsNullOrEmpty(alias))
                                    {
                                        // The path's TypeConstraint placeholder takes the class
                                        // Id, so the Property type is written by Id as well.
                                        strTemplate = @"$Context/" + path + @"/Property[Type='{0:D}']/{1:D}$";
                                        property.InnerText = string.Format(strTemplate,
                                            prop.ParentElement.Id, prop.Id);
                                    }
                                    else
                                    {
                                        // For a column "A.Title", the path can read
                                        // "Path[Relationship='<relationship Id>'
                                        // TypeConstraint='{0:D}']". Format then fills both {0:D}
                                        // slots with the property's class Id and {1:D} with the
                                        // property Id.
                                        strTemplate = @"$Context/" + path + @"/Property[Type='{0:D}']/{1:D}$";
                                        property.InnerText = string.Format(strTemplate,
                                            prop.ParentElement.Id, prop.Id);
                                    }
                                }


                                propElements.Add(property);
                            }
                        }
                        else
                        {
                            // GenericProperty
                            XmlElement property = xmlDocCriteria.CreateElement("GenericProperty", Constants.CoreCriteriaNamespace);
                            // For a generic column, the path goes into a Path attribute wrapped as
                            // $Context/...$, and the element text stays the bare name.
                            if (pathIsAvaialble)
                            {
                                XmlAttribute attributePath = xmlDocCriteria.CreateAttribute("Path");
                                attributePath.Value = @"$Context/" + path + @"$";
                                property.Attributes.Append(attributePath);
                            }
                            property.InnerText = propName;

                            propElements.Add(property);
                        }
                    }
                    // add our new Expression element to the existing code
                    AddExpressionsToDocument(xmlDocCriteria, criteriaNode, propElements, string.Format("%{0}%", searchString));
                    // If every column was skipped and no property element was built,
                    // AddExpressionsToDocument throws when it reads the first element.
                    return xmlDocCriteria.OuterXml;
                }
                return inputCriteria;
            }
        }
        /// <summary>
        /// Insert the filter string for type projection.
        /// </summary>
        /// <param name="inputCriteria">The input criteria.</param>
        /// <param name="searchPair">The search string.</param>
        /// <param name="typeProjection">The type projection.</param>
        /// <returns>The due to insert the search string</returns>
        public string InsertSearchPairForTypeProjection(string inputCriteria, Dictionary<string, string> searchPair, ManagementPackTypeProjection typeProjection)
        {
            // Turns each key/value pair into its own condition and chains the conditions with And
            // through successive AddExpressionsToDocument calls. Each property is compared with
            // its value by Equal, or by Like when the value holds '%'; unlike the search methods,
            // the value is not wrapped in '%'. Keys may be dotted projection paths and resolve
            // against the last component's class, or against the projection's target class when
            // undotted.
            using (var tracer = new Tracer())
            {

                // A null or empty dictionary returns the input unchanged, without loading it.
                if (searchPair == null ||
                    (searchPair != null && searchPair.Count == 0))
                {
                    return inputCriteria;
                }

                // TargetConstraint, when set, narrows the projection's TargetType and is
                // preferred.
                var targetClass = typeProjection.TargetConstraint == null ? typeProjection.TargetType : typeProjection.TargetConstraint;

                //all of the doc manipulation wouldn't be necessary if the underlying SDK supported this
                XmlDocument xmlDocCriteria = new XmlDocument();
                xmlDocCriteria.LoadXml(string.IsNullOrEmpty(inputCriteria) ? Constants.EmpltyCriteria : inputCriteria);
                var nsMgr = new XmlNamespaceManager(xmlDocCriteria.NameTable);
                nsMgr.AddNamespace("x", Constants.CoreCriteriaNamespace);

                // get our criteria node as parent
                XmlNode criteriaNode = xmlDocCriteria.SelectSingleNode("//x:Criteria", nsMgr);

                foreach (var columnPropName in searchPair.Keys)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Process property '{0}'", columnPropName);
                    // Only pairs with a non-null, non-empty value produce a condition; the others
                    // are skipped silently.
                    if (searchPair[columnPropName] != null &&
                        (searchPair[columnPropName] == null || !string.IsNullOrEmpty(searchPair[columnPropName].ToString()))
                        )
                    {
                        // Check for path to property
                        string propName;
                        ITypeProjectionComponent projComponent;
                        string path = TryGetPathFromPropertyName(columnPropName, typeProjection, xmlDocCriteria, out propName, out projComponent);
                        // if path is available
                        bool pathIsAvaialble = !string.IsNullOrEmpty(path);

                        if (!GenericPropertyHelper.IsGenericProperty(propName))
                        {
                            if (projComponent != null)
                            {
                                // A dotted key switches the lookup class to the class its last
                                // component targets, preferring that component's constraint.
                                targetClass = projComponent.TargetConstraint == null ? projComponent.TargetType : projComponent.TargetConstraint;
                            }
                            // A property missing from the class is logged at Warn level and only
                            // that pair is skipped; the other pairs still apply.
                            ManagementPackProperty prop = targetClass[propName];
                            if (prop == null)
                            {
                                tracer.WriteTrace(LogTraceLevel.Warn, "Property '{0}' not found in class {1}", propName, targetClass.Name);
                                continue;
                            }

                            XmlElement property = xmlDocCriteria.CreateElement("Property", Constants.CoreCriteriaNamespace);
                            if (!pathIsAvaialble)
                            {
                                // Without a path, the property is named by class and property Id
                                // only; no alias or Reference element is used in this method.
                                property.InnerText = string.Format("$Context/Property[Type='{0:D}']/{1:D}$",
                                    prop.ParentElement.Id, prop.Id);
                            }
                            else
                            {
                                string strTemplate = "";
                                strTemplate = @"$Context/" + path + @"/Property[Type='{0:D}']/{1:D}$";
                                property.InnerText = string.Format(strTemplate,
                                    prop.ParentElement.Id, prop.Id);
                            }

                            // Each call AND-wraps the previous top expression, so three pairs on
                            // empty criteria give And(c3, And(c2, c1)).
                            AddExpressionsToDocument(xmlDocCriteria, criteriaNode, new List<XmlElement> { property }, searchPair[columnPropName] != null ? searchPair[columnPropName].ToString() : "");
                        }
                        else
                        {
                            // GenericProperty
                            XmlElement property = xmlDocCriteria.CreateElement("GenericProperty", Constants.CoreCriteriaNamespace);
                            if (pathIsAvaialble)
                            {
                                XmlAttribute attributePath = xmlDocCriteria.CreateAttribute("Path");
                                attributePath.Value = @"$Context/" + path + @"$";
                                property.Attributes.Append(attributePath);
                            }
                            property.InnerText = propName;

                            AddExpressionsToDocument(xmlDocCriteria, criteriaNode, new List<XmlElement> { property }, searchPair[columnPropName] != null ? searchPair[columnPropName].ToString() : "");
                        }
                    }
                }
                // When the criteria node has no children, nothing was added, so the input is
                // returned exactly as given rather than the serialized template.
                if (criteriaNode.ChildNodes.Count == 0)
                {
                    return inputCriteria;
                }
                tracer.WriteTrace(LogTraceLevel.Debug, "Result: \r\n{0}", xmlDocCriteria.OuterXml);
                return xmlDocCriteria.OuterXml;
            }
        }

        /// <summary>
        /// Gets the criteria property.
        /// </summary>
        /// <param name="fullPropName">The full prop name.</param>
        /// <param name="typeProjection">The type projection.</param>
        /// <param name="xmlDocCriteria">The XML document criteria.</param>
        /// <returns>The related property of Copy View</returns>
        /// <exception cref="System.Exception"></exception>
        public XmlElement GetCriteriaPropertyElement(string fullPropName, ManagementPackTypeProjection typeProjection, XmlDocument xmlDocCriteria)
        {
            // Returns a Property or GenericProperty element for a possibly dotted projection
            // column, or null when the property cannot be found. The element is created in
            // xmlDocCriteria but not inserted, so the caller places it, for example through
            // BuildSimpleExpressionElement.
            using (var tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Process property '{0}'", fullPropName);
                var targetClass = typeProjection.TargetConstraint == null ? typeProjection.TargetType : typeProjection.TargetConstraint;

                // Check for path to property
                string propName;
                ITypeProjectionComponent projComponent;
                string path = TryGetPathFromPropertyName(fullPropName, typeProjection, xmlDocCriteria, out propName, out projComponent);

                tracer.WriteTrace(LogTraceLevel.Debug, "Path: '{0}'", path);

                // if path is available
                bool pathIsAvaialble = !string.IsNullOrEmpty(path);
                // A name wrapped in '$' is treated like a generic property and is written with the
                // '$' signs trimmed.
                if (!GenericPropertyHelper.IsGenericProperty(propName) &&
                    !(propName.StartsWith("$") && propName.EndsWith("$"))
                    )
                {
                    if (projComponent != null)
                    {
                        targetClass = projComponent.TargetConstraint == null ? projComponent.TargetType : projComponent.TargetConstraint;
                    }
                    ManagementPackProperty prop = null;
                    // The lookup includes extension properties. Failing that, the first class
                    // derived at any depth that declares the name supplies the property, so a
                    // column that belongs to a subclass still resolves.
                    if (targetClass.TryGetProperty(propName, PropertyExtensionMode.All, out prop) == false)
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Property '{0}' not found in class {1}, trying derived", propName, targetClass.Name);

                        var derivedClass = targetClass.GetDerivedTypes(TraversalDepth.Recursive)
                            .Select(cl => cl as ManagementPackClass)
                            .Where(cl => cl.ContainsProperty(propName, PropertyExtensionMode.All))
                            .FirstOrDefault();

                        if (derivedClass != null)
                        {
                            tracer.WriteTrace(LogTraceLevel.Info, "Property '{0}' found in derived class {1}", propName, derivedClass.Name);
                            derivedClass.TryGetProperty(propName, PropertyExtensionMode.All, out prop);
                        }
                        else
                        {
                            tracer.WriteTrace(LogTraceLevel.Warn, "Property '{0}' not found in class {1}", propName, targetClass.Name);
                            return null;
                        }
                    }

                    XmlElement property = xmlDocCriteria.CreateElement("Property", Constants.CoreCriteriaNamespace);
                    // Both forms name class and property by Id. prop.ParentElement is used, so a
                    // property found on a derived class also fills the path's TypeConstraint
                    // placeholder with that derived class's Id.
                    if (!pathIsAvaialble == true)
                    {
                        property.InnerText = string.Format("$Context/Property[Type='{0:D}']/{1:D}$",
                            prop.ParentElement.Id, prop.Id);
                    }
                    else
                    {
                        string strTemplate = "";
                        strTemplate = @"$Context/" + path + @"/Property[Type='{0:D}']/{1:D}$";
                        property.InnerText = string.Format(strTemplate,
                            prop.ParentElement.Id, prop.Id);
                    }
                    return property;
                }
                else
                {
                    // GenericProperty  
                    XmlElement property = xmlDocCriteria.CreateElement("GenericProperty", Constants.CoreCriteriaNamespace);
                    // With a path, a generic property gets it as a Path attribute wrapped in
                    // $Context/...$, the same way as in the search methods.
                    if (pathIsAvaialble == true)
                    {
                        XmlAttribute attributePath = xmlDocCriteria.CreateAttribute("Path");
                        attributePath.Value = @"$Context/" + path + @"$";
                        property.Attributes.Append(attributePath);
                    }
                    // Trim removes every '$' at either end, so "$Id$" becomes "Id".
                    property.InnerText = propName.Trim(new char[] { '$' }); // GenericProperty nied not data binding

                    return property;
                }
            }
        }

        /// <summary>
        /// Gets the criteria property.
        /// </summary>
        /// <param name="propName">The full prop name.</param>
        /// <param name="targetClass">The target class.</param>
        /// <param name="xmlDocCriteria">The XML document criteria.</param>
        /// <returns>The related property of Copy View</returns>
        /// <exception cref="System.Exception"></exception>
        public XmlElement GetCriteriaPropertyElement(string propName, ManagementPackClass targetClass, XmlDocument xmlDocCriteria)
        {
            // Same lookup as the projection overload, but for a property of targetClass itself,
            // with no path handling. Returns null when neither the class nor any class derived
            // from it declares the name.
            using (var tracer = new Tracer())
            {

                tracer.WriteTrace(LogTraceLevel.Debug, "Process property '{0}' of class '{1}'", propName, targetClass.Name);

                // A name such as "$Id$" skips the class lookup and becomes a GenericProperty with
                // text "Id".
                var containsOnlyData = !string.IsNullOrEmpty(propName) && propName.StartsWith("$") && propName.EndsWith("$");

                if (!containsOnlyData && !GenericPropertyHelper.IsGenericProperty(propName))
                {
                    ManagementPackProperty prop = null;
                    if (targetClass.TryGetProperty(propName, PropertyExtensionMode.All, out prop) == false)
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Property '{0}' not found in class {1}, trying derived", propName, targetClass.Name);

                        var derivedClass = targetClass.GetDerivedTypes(TraversalDepth.Recursive)
                            .Select(cl => cl as ManagementPackClass)
                            .Where(cl => cl.ContainsProperty(propName, PropertyExtensionMode.All))
                            .FirstOrDefault();

                        if (derivedClass != null)
                        {
                            tracer.WriteTrace(LogTraceLevel.Info, "Property '{0}' found in derived class {1}", propName, derivedClass.Name);
                            derivedClass.TryGetProperty(propName, PropertyExtensionMode.All, out prop);
                        }
                        else
                        {
                            tracer.WriteTrace(LogTraceLevel.Warn, "Property '{0}' not found in class {1}", propName, targetClass.Name);
                            return null;
                        }
                    }

                    XmlElement property = xmlDocCriteria.CreateElement("Property", Constants.CoreCriteriaNamespace);
                    // prop.ParentElement supplies the Type, so a property found on a derived class
                    // names that derived class rather than targetClass.
                    property.InnerText = string.Format("$Context/Property[Type='{0:D}']/{1:D}$",
                        prop.ParentElement.Id, prop.Id);

                    return property;
                }
                else
                {
                    // GenericProperty  
                    XmlElement property = xmlDocCriteria.CreateElement("GenericProperty", Constants.CoreCriteriaNamespace);
                    property.InnerText = propName.Trim(new char[] { '$' }); // GenericProperty nied not data binding

                    return property;
                }
            }
        }

        /// <summary>
        /// Gets the sort property.
        /// </summary>
        /// <param name="fullPropName">The full prop name.</param>
        /// <param name="typeProjection">The type projection.</param>
        /// <param name="xmlDocCriteria">The XML document criteria.</param>
        /// <returns>The XmlElement.</returns>
        /// <exception cref="System.Exception"></exception>
        public XmlElement GetSortPropertyElement(string fullPropName, ManagementPackTypeProjection typeProjection, XmlDocument xmlDocCriteria)
        {
            // Builds, in the sort namespace, a SortProperty for a class property or a
            // GenericSortProperty for generic and '$'-wrapped names, resolving dotted projection
            // columns the same way as the criteria methods. Returns null when no non-abstract
            // class supplies the property.
            using (var tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Process property '{0}'", fullPropName);
                var targetClass = typeProjection.TargetConstraint == null ? typeProjection.TargetType : typeProjection.TargetConstraint;

                // Check for path to property
                string propName;
                ITypeProjectionComponent projComponent;
                string path = TryGetPathFromPropertyName(fullPropName, typeProjection, xmlDocCriteria, out propName, out projComponent);
                // if path is available
                bool pathIsAvaialble = !string.IsNullOrEmpty(path);
                // DisplayName is looked up as a class property even when it counts as generic. If
                // no class supplies it, the method returns null rather than falling back to
                // GenericSortProperty.
                if (propName == "DisplayName" || !GenericPropertyHelper.IsGenericProperty(propName))
                {
                    // Names wrapped in '$' skip the class lookup and fall through to the generic
                    // branch below.
                    if (!(propName.StartsWith("$") && propName.EndsWith("$")))
                    {
                        if (projComponent != null)
                        {
                            targetClass = projComponent.TargetConstraint == null ? projComponent.TargetType : projComponent.TargetConstraint;
                        }


                        // Find only properties from nonabstract class
                        var pairs = EMOWraper.GetPropertiesForDerivedNonAbstractClass(targetClass, propName);

                        // get first result
                        var prop = pairs.FirstOrDefault().Value;

                        // Only the first pair returned by
                        // EMOWraper.GetPropertiesForDerivedNonAbstractClass is used, so when
                        // several classes qualify, the order of that result decides which one is
                        // used.
                        if (prop == null)
                        {
                            tracer.WriteTrace(LogTraceLevel.Warn, "Property '{0}' not found in class {1}", propName, targetClass.Name);
                            return null;
                        }

                        XmlElement sortProperty = xmlDocCriteria.CreateElement("SortProperty", Constants.CoreSortNamespace);
                        // Both forms use Ids; with a path, the TypeConstraint placeholder receives
                        // the class Id of the property that was found.
                        if (!pathIsAvaialble == true)
                        {
                            sortProperty.InnerText = string.Format("$Context/Property[Type='{0:D}']/{1:D}$",
                                prop.ParentElement.Id, prop.Id);
                        }
                        else
                        {
                            string strTemplate = "";
                            strTemplate = @"$Context/" + path + @"/Property[Type='{0:D}']/{1:D}$";
                            sortProperty.InnerText = string.Format(strTemplate,
                                prop.ParentElement.Id, prop.Id);
                        }
                        return sortProperty;
                    }
                }
                // GenericProperty or PropertyPath as string value
                propName = propName.Trim(new char[] { '$' });
                // Reached for generic names and for '$'-wrapped ones, whose leading and trailing
                // '$' were all trimmed just above.
                XmlElement gsortProperty = xmlDocCriteria.CreateElement("GenericSortProperty", Constants.CoreSortNamespace);
                if (pathIsAvaialble == true)
                {
                    XmlAttribute attributePath = xmlDocCriteria.CreateAttribute("Path");
                    attributePath.Value = @"$Context/" + path + @"$";
                    gsortProperty.Attributes.Append(attributePath);
                }
                gsortProperty.InnerText = propName;

                return gsortProperty;
            }
        }

        /// <summary>
        /// Builds the sort expression.
        /// </summary>
        /// <param name="sortField">The sort field.</param>
        /// <param name="sortDirection">The sort direction.</param>
        /// <returns>String representation of the Sorts Expression</returns>
        /// <exception cref="System.ArgumentNullException">sortField;Sort fields cannot be empty</exception>
        public string BuildSortExpression(string sortField, string sortDirection, ManagementPackTypeProjection typeProjection)
        {
            // Returns the sorting XML text for one field: Constants.EmpltySorting with a single
            // SortProperty or GenericSortProperty child carrying a SortOrder attribute. Names
            // wrapped in '$' and DisplayName sort as generic properties. Other names resolve
            // through the projection to class and property Ids.
            using (var tracer = new Tracer())
            {
                XmlDocument sortPropertyDocument = new XmlDocument();
                sortPropertyDocument.LoadXml(Constants.EmpltySorting);
                var nsMgr = new XmlNamespaceManager(sortPropertyDocument.NameTable);
                nsMgr.AddNamespace("x", Constants.CoreSortNamespace);
                // An empty direction defaults to "Ascending"; any other text is copied into
                // SortOrder as given.
                if (string.IsNullOrEmpty(sortDirection))
                {
                    sortDirection = "Ascending";
                }

                if (string.IsNullOrEmpty(sortField))
                {
                    throw new ArgumentNullException("sortField", "Sort fields cannot be empty");
                }
                var sortPropertyType = "SortProperty";
                var propertyHolder = "";

                if (sortField.StartsWith("$", StringComparison.OrdinalIgnoreCase)
                    && sortField.EndsWith("$", StringComparison.OrdinalIgnoreCase))
                {
                    // Exactly one character is cut from each end, so "$Id$" becomes "Id".
                    sortField = sortField.Substring(1, sortField.Length - 2);
                    sortPropertyType = "GenericSortProperty";
                    propertyHolder = sortField;

                }
                else if (sortField.Equals("DisplayName", StringComparison.OrdinalIgnoreCase))
                {
                    // DisplayName matches in any letter case and is written as typed, so
                    // "displayname" stays lowercase in the output.
                    sortPropertyType = "GenericSortProperty";
                    propertyHolder = sortField;
                }
                else
                {
                    string propName = null;
                    ITypeProjectionComponent projComponent;
                    // propName receives the last dotted segment, for example "Name" for "A.Name",
                    // and path is empty for an undotted field.
                    var path = TryGetPathFromPropertyName(sortField, typeProjection, sortPropertyDocument, out propName, out projComponent);

                    bool pathIsAvaialble = !string.IsNullOrEmpty(path);
                    if (!pathIsAvaialble)
                    {
                        sortPropertyType = "SortProperty";
                        // An undotted name is looked up on the projection's own target class,
                        // preferring its constraint.
                        var targetClass = typeProjection.TargetConstraint == null ? typeProjection.TargetType : typeProjection.TargetConstraint;

                        // Find only properties from nonabstract class
                        var prop = EMOWraper.GetPropertiesForDerivedNonAbstractClass(targetClass, propName).FirstOrDefault().Value;

                        propertyHolder = string.Format("$Context/Property[Type='{0:D}']/{1:D}$",
                                prop.ParentElement.Id, prop.Id);
                    }
                    else
                    // With path
                    {
                        // get parts
                        var pathParanParts = sortField.Split(new String[] { "." }, StringSplitOptions.RemoveEmptyEntries);

                        // calculate last step
                        ITypeProjectionComponent progComponent = typeProjection;
                        // Walks to the component that owns the last segment, as
                        // TryGetPathFromPropertyName does: for "A.B.Name" it indexes the
                        // projection with "A" and then that component with "B".
                        for (int i = 0; i < pathParanParts.Length - 1; i++)
                        {
                            progComponent = progComponent[pathParanParts[i]];
                        }
                        var targetClass = progComponent.TargetConstraint == null ? progComponent.TargetType : progComponent.TargetConstraint;

                        // Find only properties from nonabstract class

                        var prop = EMOWraper.GetPropertiesForDerivedNonAbstractClass(targetClass, propName).FirstOrDefault().Value;

                        // build 
                        string strTemplate;
                        // The path's '{0:D}' TypeConstraint placeholder and the Property Type both
                        // receive the property's class Id.
                        strTemplate = @"$Context/" + path + @"/Property[Type='{0:D}']/{1:D}$";
                        propertyHolder = string.Format(strTemplate,
                             prop.ParentElement.Id, prop.Id);


                    }
                }
                var sortNode = sortPropertyDocument.CreateElement(sortPropertyType, Constants.CoreSortNamespace);
                var orderAttrib = sortPropertyDocument.CreateAttribute("SortOrder");
                orderAttrib.Value = sortDirection;
                sortNode.Attributes.Append(orderAttrib);
                sortNode.InnerText = propertyHolder;
                // The node is appended under the document's first node, so that node has to be the
                // sorting root.
                sortPropertyDocument.FirstChild.AppendChild(sortNode);
                tracer.WriteTrace(LogTraceLevel.Debug, "Sort expression: {0}", sortPropertyDocument.InnerXml);
                // InnerXml of the document is the whole sorting text, which is what callers
                // receive.
                return sortPropertyDocument.InnerXml;
            }
        }

        // modifies the existing schema (i.e. whatever is passed in from the client < document > < configuration > < / configuration & lt; / document >

        /// <summary>
        /// Adds the expressions to document.
        /// </summary>
        /// <param name="xmlDocCriteria">The XML document criteria.</param>
        /// <param name="nodeCriteria">The node criteria.</param>
        /// <param name="propElements">The prop elements.</param>
        /// <param name="searchString">The search string.</param>
        private void AddExpressionsToDocument(XmlDocument xmlDocCriteria, XmlNode nodeCriteria,
            List<XmlElement> propElements, string searchString)
        {
            // Adds one condition, built from propElements and searchString, under nodeCriteria and
            // ANDs it with whatever top-level expression the criteria already had. Two or more
            // property elements are OR-ed; exactly one gives a single Expression-wrapped
            // SimpleExpression. An empty list throws when its first item is read.
            var nsMgr = new XmlNamespaceManager(xmlDocCriteria.NameTable);
            nsMgr.AddNamespace("x", Constants.CoreCriteriaNamespace);

            XmlElement expression = xmlDocCriteria.CreateElement("Expression", Constants.CoreCriteriaNamespace);
            if (propElements.Count > 1)
            {
                var orElement = xmlDocCriteria.CreateElement("Or", Constants.CoreCriteriaNamespace);
                foreach (var propEl in propElements)
                {
                    orElement.AppendChild(BuildSimpleExpressionElement(xmlDocCriteria, propEl, searchString));
                }
                expression.AppendChild(orElement);
            }
            else
            {
                // The single-property result is already an Expression element, so it replaces the
                // empty wrapper created above.
                expression = BuildSimpleExpressionElement(xmlDocCriteria, propElements[0], searchString);
            }
            //validate that we don't have an existing criteria expression
            var originalCriteria = xmlDocCriteria.SelectSingleNode("//x:Criteria/x:Expression", nsMgr);
            // Only the first Criteria/Expression is taken. The XPath searches the whole document
            // rather than nodeCriteria, so nodeCriteria is expected to be that same Criteria
            // element.
            if (originalCriteria != null)
            {
                var parentExpression = xmlDocCriteria.CreateElement("Expression", Constants.CoreCriteriaNamespace);
                var combiner = xmlDocCriteria.CreateElement("And", Constants.CoreCriteriaNamespace);
                // The new condition goes first in the And and the previous expression second.
                // Appending originalCriteria below moves it out of Criteria, so Criteria again has
                // a single top Expression.
                combiner.AppendChild(expression);
                parentExpression.AppendChild(combiner);
                nodeCriteria.AppendChild(parentExpression);
                //rework the XML to now be contained as a child of the combinator
                combiner.AppendChild(originalCriteria);
            }
            else
            {
                nodeCriteria.AppendChild(expression);
            }
        }

        /// <summary>
        /// To find and to support Support{RoleName}GroupAssignmentExpression expression
        /// </summary>
        /// <param name="criteria">Original criteria string</param>
        /// <returns>string with processed {UserMappedGroup} expression</returns>
        public static string InjectSupportGroupCriteria(string criteria, ISdkService sdkService)
        {
            // Replaces every SupportGroupAssigmentExpression element with an In whose Values are
            // the enum Ids mapped to the current user's Active Directory groups. The mapping comes
            // from the GroupMapping JSON of a settings object. It is stored on
            // sdkService.CacheHelper after the first successful read, and later calls skip that
            // query. Input without such elements, or a user with no groups, is returned exactly as
            // passed in.
            using (var tracer = new Tracer())
            {
                XmlReader reader = XmlReader.Create(new System.IO.StringReader(criteria));
                // load criteria
                XDocument doc = XDocument.Load(reader);
                // Setup namespace
                XmlNameTable nameTable = reader.NameTable;
                XmlNamespaceManager nsManager = new XmlNamespaceManager(nameTable);
                // The 'ecc' prefix exists only for the XPath query; the criteria text may use any
                // prefix or a default namespace for the same URI.
                nsManager.AddNamespace("ecc", "http://Microsoft.EnterpriseManagement.Core.Criteria/");

                // try to find {UserMappedGroup}
                var groupAssignExpressions = doc.XPathSelectElements("//ecc:SupportGroupAssigmentExpression", nsManager).ToList();
                if (groupAssignExpressions.Count == 0)
                {
                    return criteria;
                }

                // get my user groups
                var deCurrentUser = sdkService.RunImpersonated<DirectoryEntry>(ActiveDirectoryHelper.GetDeCurrentUser);
                var groupNames = ActiveDirectoryHelper.GetUserMemberOf(deCurrentUser).ToList();
                if (groupNames.Count == 0)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "No groups found for current user, return as is");
                    return criteria;
                }
                tracer.WriteTrace(LogTraceLevel.Debug, "User groups: " + string.Join(";", groupNames));

                // getting {mapping settings}
                if (sdkService.CacheHelper.SupportAssigmentMapping == null)
                {
                    try
                    {
                        // The settings object is read by the fixed Id in Constants. Any failure,
                        // such as a missing object or JSON that cannot be read, becomes an
                        // ArgumentException, and nothing is cached, so the next call tries again.
                        var t = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(Constants.Class_obsaLin_SupportGroupAssigment_Settings, ObjectQueryOptions.Default);
                        var mapping = t[null, "GroupMapping"].Value as string;
                        tracer.WriteTrace(LogTraceLevel.Debug, mapping);
                        // json to data
                        sdkService.CacheHelper.SupportAssigmentMapping = SupportAssigmentMappingData.FromJson(mapping);
                    }
                    catch (Exception exception)
                    {
                        // settings not found
                        // because instead of SupportGroupAssigmentExpression wrong format expression should stay like {UserMappedGroup}
                        throw new ArgumentException(
                            "There is SupportGroupAssigmentExpression found, but portal can't get SupportGroupAssigment Settings", exception);
                    }
                }
                // user mapped groups
                var userMappedGroups = sdkService.CacheHelper.SupportAssigmentMapping
                    .Where(mc => groupNames.Contains(mc.MappedGroupDisplayName ?? "", StringComparer.CurrentCultureIgnoreCase)).ToList();

                // A mapping matches when its display name equals any user group name, ignoring
                // case under the current culture; a null display name is compared as an empty
                // string.
                tracer.WriteTrace(LogTraceLevel.Debug, string.Format("Mappings count: {0}", userMappedGroups.Count));
                // The per-mapping listing is written only when the tracer runs at Debug level.
                if (tracer.TraceLevel == LogTraceLevel.Debug)
                {
                    foreach (var userMappedGroup in userMappedGroups)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, string.Format("Mapping: {0} -> {1}"
                            , userMappedGroup.MappedGroupDisplayName, userMappedGroup.MappedEnumId));
                    }
                }

                // replace each
                foreach (var expression in groupAssignExpressions)
                {
                    // Renaming keeps the element's attributes and children, so its existing
                    // content stays inside the In and only a Values list is added.
                    expression.Name = XName.Get("In", "http://Microsoft.EnterpriseManagement.Core.Criteria/");
                    var es = new XElement(XName.Get("Values", "http://Microsoft.EnterpriseManagement.Core.Criteria/"));
                    // means that we have assigments
                    if (userMappedGroups.Count > 0)
                    {

                        foreach (var userMappedGroup in userMappedGroups)
                        {
                            // One Value per matched mapping, holding its MappedEnumId.
                            es.Add(new XElement(XName.Get("Value", "http://Microsoft.EnterpriseManagement.Core.Criteria/"), userMappedGroup.MappedEnumId));
                        }
                    }
                    // do not have mapping - show no assigned incidents
                    else
                    {
                        // generate with trash to show not found elements
                        // that will lead to empty view
                        es.Add(new XElement(XName.Get("Value", "http://Microsoft.EnterpriseManagement.Core.Criteria/"), Guid.NewGuid()));
                    }
                    // Values is appended after the element's existing children.
                    expression.Add(es);
                }
                // XDocument.ToString writes indented XML without an XML declaration, so the layout
                // differs from the input even where nothing else changed.
                var modifiedExpression = doc.ToString();
                tracer.WriteTrace(LogTraceLevel.Debug, modifiedExpression);
                return modifiedExpression;
            }
        }

        /// <summary>
        /// Tries to get Xml Path from property name.
        /// </summary>
        /// <param name="propertyName">Type projection property name.</param>
        /// <param name="typeProjection">The type projection.</param>
        /// <param name="xmlDocCriteria">The XML document criteria. (For building)</param>
        /// <param name="propName">The property name out var.</param>
        /// <returns>The property xml path or null string</returns>
        /// <exception cref="System.ArgumentNullException">
        /// Property can't be empty
        /// or
        /// Type Projection can't be null
        /// </exception>
        public string TryGetPathFromPropertyNameWithAlias(string propertyName, ManagementPackTypeProjection typeProjection, XmlDocument xmlDocCriteria, out string propName)
        {
            // Alias-based twin of TryGetPathFromPropertyName: relationships and constraints appear
            // as 'Alias!Name'. The aliases come from GetAlias, which adds Reference elements to
            // xmlDocCriteria and throws for unsealed packs. The last step of an unconstrained,
            // non-generic property ends with TypeConstraint='{0}!{1}', which the caller fills with
            // alias and class name. No projection component is handed back.
            using (var tracer = new Tracer())
            {

                if (string.IsNullOrEmpty(propertyName))
                {
                    throw new ArgumentNullException("propertyName", "Property can't be empty");
                }
                if (typeProjection == null)
                {
                    throw new ArgumentNullException("typeProjection", "Type Projection can't be null");
                }


                // Path
                // Ex: UserWithRelationshipView.User.DisplayName
                // parse as path to property
                // Build property path.
                // To do this you need to return function Path[Relationship='{alias}:{Relationship-Name}' TypeConstraint = 'reference alias:{Type Constraint Name}] for each node of domain specified like UserWithRelationshipView.User.DisplayName, where 'User' and 'DisplayName' - is domain nodes.
                //
                // Example:
                // $Context/Path[Relationship='CoreServiceDesk!System.WorkItemAffectedUser' TypeConstraint='System!System.Domain.User']/Property[Type='CoreServiceDesk!System.WorkItem.ServiceRequest']/Title$
                tracer.WriteTrace(LogTraceLevel.Debug, "Process field '{0}'", propertyName);
                // Example: UserWithRelationshipView.User.DisplayName
                // Example: ManagedEntityView.Path.DisplayName
                // Example: TargetWithActiveAlertView.TargetEntity.DisplayName
                var pathParanParts = propertyName.Split(new String[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                // The last dotted segment is the property name, and every earlier segment names a
                // component reached from the one before, starting at typeProjection.
                propName = pathParanParts[pathParanParts.Length - 1];
                tracer.WriteTrace(LogTraceLevel.Debug, "Try to get property '{0}'", propName);

                var xmlPath = new List<string>();
                // An undotted name produces no steps, so the method returns an empty string.
                if (pathParanParts.Length != 1)
                {
                    ITypeProjectionComponent progComponent = typeProjection;
                    for (int i = 0; i < pathParanParts.Length - 1; i++)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Process component '{0}'", pathParanParts[i]);
                        progComponent = progComponent[pathParanParts[i]];
                        string strNodeTemlate = (i == (pathParanParts.Length - 2) && !GenericPropertyHelper.IsGenericProperty(propName)) ? @"Path[Relationship='{0}!{1}' TypeConstraint='{{0}}!{{1}}']" : @"Path[Relationship='{0}!{1}']";
                        var relationship = (ManagementPackRelationship)progComponent.TargetEndpoint.ParentElement;
                        var columnProp = relationship.GetManagementPack();
                        var relAlias = this.GetAlias(xmlDocCriteria, columnProp);
                        // A component with a TargetConstraint names that class with its own alias
                        // at once, at any step, so no placeholder is left for the caller.
                        if (progComponent.TargetConstraint != null && (i != (pathParanParts.Length - 1)))
                        {
                            var constaintProp = progComponent.TargetConstraint.GetManagementPack();
                            var constAlias = this.GetAlias(xmlDocCriteria, constaintProp);
                            strNodeTemlate = string.Format(@"Path[Relationship='{0}!{1}'"
                                , relAlias,
                                 relationship.Name);
                            // SeedRole='Target' is added when the component's endpoint is the
                            // source end of its relationship.
                            if (relationship.Source.Id == progComponent.TargetEndpoint.Id)
                            {
                                strNodeTemlate += " SeedRole='Target'";
                            }
                            strNodeTemlate += string.Format(" TypeConstraint='{0}!{1}'",
                                        constAlias,
                                        progComponent.TargetConstraint.Name
                                        );
                                strNodeTemlate += @"]";
                            xmlPath.Add(strNodeTemlate);
                        }
                        else
                        {
                            strNodeTemlate = string.Format(@"Path[Relationship='{0}!{1}'"
                                , relAlias,
                                 relationship.Name);
                            if (relationship.Source.Id == progComponent.TargetEndpoint.Id)
                            {
                                strNodeTemlate += " SeedRole='Target'";
                            }
                            // Only the final step receives the placeholder, and only for a
                            // non-generic property; unconstrained intermediate steps carry no
                            // TypeConstraint.
                            if (i == (pathParanParts.Length - 2) && !GenericPropertyHelper.IsGenericProperty(propName))
                            {
                                strNodeTemlate += " TypeConstraint='{0}!{1}'";
                            }
                            strNodeTemlate += @"]";
                            xmlPath.Add(strNodeTemlate);
                        }
                    }
                }
                // Steps are joined with '/', so two components give "Path[...]/Path[...]".
                string retVal = string.Join(@"/", xmlPath.ToArray());
                return retVal;
            }
        }

        /// <summary>
        /// Tries to get Xml Path from property name.
        /// </summary>
        /// <param name="propertyName">Type projection property name.</param>
        /// <param name="typeProjection">The type projection.</param>
        /// <param name="xmlDocCriteria">The XML document criteria. (For building)</param>
        /// <param name="propName">The property name out var.</param>
        /// <param name="projComponent">The projection component out var.</param>
        /// <returns>The property xml path or null string</returns>
        /// <exception cref="System.ArgumentNullException">
        /// Property can't be empty
        /// or
        /// Type Projection can't be null
        /// </exception>
        public string TryGetPathFromPropertyName(string propertyName, ManagementPackTypeProjection typeProjection, XmlDocument xmlDocCriteria, out string propName, out ITypeProjectionComponent projComponent)
        {
            // Converts a dotted projection column into Path steps named by Guid Id, and hands back
            // through projComponent the component reached last. For "A.Title", with component A
            // unconstrained and Title not generic, the result is "Path[Relationship='<A's
            // relationship Id>' TypeConstraint='{0:D}']" and propName is "Title". Callers then
            // append "/Property[Type='{0:D}']/{1:D}" and format the text with the class Id and the
            // property Id.
            using (var tracer = new Tracer())
            {
                // projComponent stays null for undotted names, which tells callers to keep the
                // projection's own target class.
                projComponent = null;

                if (string.IsNullOrEmpty(propertyName))
                {
                    throw new ArgumentNullException("propertyName", "Property can't be empty");
                }
                if (typeProjection == null)
                {
                    throw new ArgumentNullException("typeProjection", "Type Projection can't be null");
                }


                // Path
                // Ex: UserWithRelationshipView.User.DisplayName
                // parse as path to property
                // Build property path.
                // To do this you need to return function Path[Relationship='{alias}:{Relationship-Name}' TypeConstraint = 'reference alias:{Type Constraint Name}] for each node of domain specified like UserWithRelationshipView.User.DisplayName, where 'User' and 'DisplayName' - is domain nodes.
                //
                // Example:
                // $Context/Path[Relationship='CoreServiceDesk!System.WorkItemAffectedUser' TypeConstraint='System!System.Domain.User']/Property[Type='CoreServiceDesk!System.WorkItem.ServiceRequest']/Title$
                tracer.WriteTrace(LogTraceLevel.Debug, "Process field '{0}'", propertyName);
                // Example: UserWithRelationshipView.User.DisplayName
                // Example: ManagedEntityView.Path.DisplayName
                // Example: TargetWithActiveAlertView.TargetEntity.DisplayName
                var pathParanParts = propertyName.Split(new String[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                // Empty segments are dropped, so "A..B" is read as "A.B".
                propName = pathParanParts[pathParanParts.Length - 1];
                tracer.WriteTrace(LogTraceLevel.Debug, "Try to get property '{0}'", propName);

                var xmlPath = new List<string>();
                if (pathParanParts.Length != 1)
                {
                    projComponent = typeProjection;
                    for (int i = 0; i < pathParanParts.Length - 1; i++)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Process component '{0}'", pathParanParts[i]);
                        // The indexer looks up the named child of the current component, so each
                        // segment has to name a child of the one before it.
                        projComponent = projComponent[pathParanParts[i]];
                        string strNodeTemlate = (i == (pathParanParts.Length - 2) && !GenericPropertyHelper.IsGenericProperty(propName)) ? @"Path[Relationship='{0:D}' TypeConstraint='{{0:D}}']" : @"Path[Relationship='{0:D}']";
                        // The step is named by the Id, in 'D' form, of the relationship that owns
                        // the component's target endpoint.
                        var relationship = (ManagementPackRelationship)projComponent.TargetEndpoint.ParentElement;
                        if (projComponent.TargetConstraint != null && (i != (pathParanParts.Length - 1)))
                        {
                            strNodeTemlate = string.Format(@"Path[Relationship='{0:D}'"
                                , relationship.Id);
                            // SeedRole='Target' is added when the component's endpoint is the
                            // source end of its relationship.
                            if (relationship.Source.Id == projComponent.TargetEndpoint.Id)
                            {
                                strNodeTemlate += " SeedRole='Target'";
                            }
                            // A constrained component writes its constraint class Id directly, so
                            // callers' later formatting fills only the Property part.
                            strNodeTemlate += string.Format(" TypeConstraint='{0:D}'",

                                projComponent.TargetConstraint.Id
                                );
                            strNodeTemlate += @"]";
                            xmlPath.Add(strNodeTemlate);
                        }
                        else
                        {
                            strNodeTemlate = string.Format(@"Path[Relationship='{0:D}'"
                                , relationship.Id);
                            if (relationship.Source.Id == projComponent.TargetEndpoint.Id)
                            {
                                strNodeTemlate += " SeedRole='Target'";
                            }
                            // Only the final step of a non-generic property gets the '{0:D}'
                            // placeholder, which callers fill with the property's class Id.
                            if (i == (pathParanParts.Length - 2) && !GenericPropertyHelper.IsGenericProperty(propName))
                            {
                                strNodeTemlate += " TypeConstraint='{0:D}'";
                            }
                            strNodeTemlate += @"]";
                            xmlPath.Add(strNodeTemlate);
                        }
                    }
                }
                // Steps are joined with '/', and an undotted name yields an empty string, which
                // callers test with IsNullOrEmpty.
                string retVal = string.Join(@"/", xmlPath.ToArray());
                return retVal;
            }
        }
    }
}

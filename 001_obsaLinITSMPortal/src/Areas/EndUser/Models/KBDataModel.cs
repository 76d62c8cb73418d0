/*
 * Reads and updates knowledge articles for the end-user portal through an ISdkService taken from
 * the HTTP context. Most public methods do their work inside sdkService.RunImpersonated and turn
 * SDK objects into EMObject results through EMOWraperPortal. List queries go through GetKBReader.
 * It fills a criteria template with the user's language filter, asks for the property set from
 * GetKbOptions plus the star-rating total, and returns a projection reader. GetKBDetails and
 * GetKBRTFContent convert stored RTF content to HTML. SaveKBRating keeps a running average, a
 * capped comment log and a per-user vote relationship, and GetKBDetails later reads that vote
 * back. SearchKb first finds matching ids, then reloads those articles through GetKBReader.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.OData;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    /// <summary>
    /// Holds no per-request state besides the SDK service. Each method builds its own criteria,
    /// options and readers, so calls do not depend on one another's order.
    /// </summary>
    public class KBDataModel
    {
        private ISdkService sdkService;
        private IHttpContextAccessor httpContextAccessor;

        public KBDataModel(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
            // The service is resolved once, through the accessor's GetService extension. Every
            // method below depends on it, so the accessor must be able to supply it when the model
            // is constructed.
            this.sdkService = httpContextAccessor.GetService<ISdkService>();
        }

        /// <summary>
        /// Builds a category tree of the articles that match the language-filtered criteria.
        /// CategoryTreeBuilder is given the "Articles" label and the knowledge category enum, and
        /// the list it returns is passed back unchanged.
        /// </summary>
        public List<EMObject> GetKBTree()
        {
            using (Tracer tracer = new Tracer())
            {
                return sdkService.RunImpersonated(() =>
                {
                    List<EMObject> docTree = new List<EMObject>();
                    var articleReader = GetKBReader(Constants.Criteria_GetKBWithLCIDFilter);
                    EMOWraperPortal portalWrapper = new EMOWraperPortal(sdkService);
                    CategoryTreeBuilder b = new CategoryTreeBuilder("Articles", Constants.Enum_System_Knowledge_CategoryEnum);
                    // This is the same projection type that GetKBReader queries with, so the
                    // wrapper and the tree builder read the components the reader actually
                    // fetched.
                    var projType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_KnowledgeArticle_ProjectionType];
                    docTree = b.LoadCategoryTree(articleReader, portalWrapper, projType);
                    return docTree;
                });
            }
        }

        /// <summary>
        /// formatedCriteria is a template. LanguageHelper fills its placeholder with conditions on
        /// the PrimaryLocaleID path passed here. GetKBReader does not impersonate by itself, and
        /// every caller shown runs it inside RunImpersonated.
        /// </summary>
        internal IObjectProjectionReader<EnterpriseManagementObject> GetKBReader(string formatedCriteria)
        {
            using (Tracer tracer = new Tracer())
            {
                var objClass = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_StarRating];
                var projType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_KnowledgeArticle_ProjectionType];

                ObjectQueryOptions oqo = GetKbOptions();
                // TotalRatingStars from the star-rating class is added so that list views get the
                // rating from the same query, without a second lookup.
                oqo.AddPropertyToRetrieve(objClass, objClass["TotalRatingStars"]);

                string critExport = LanguageHelper.BuildExpressionWithLanguages(formatedCriteria, "$Context/Property[Type='KB!System.Knowledge.Article']/PrimaryLocaleID$", sdkService);
                // The fully expanded criteria XML is logged at debug level, which is the quickest
                // way to see which locales were applied.
                tracer.WriteTrace(LogTraceLevel.Debug, critExport);

                ObjectProjectionCriteria critObj = new ObjectProjectionCriteria(critExport, projType, sdkService.MG);
                // The reader is returned without being enumerated. Callers read it later, while
                // still inside their impersonated lambda.
                var articleReader = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(critObj, oqo);
                return articleReader;
            }
        }

        /// <summary>
        /// With retrieval behavior None, only the nine article properties listed here are fetched.
        /// A new options object is created on every call, so a caller that adds properties, such as
        /// GetKBReader, does not affect other callers.
        /// </summary>
        internal ObjectQueryOptions GetKbOptions()
        {
            var classObj = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Knowledge_Article];
            var oqo = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
            oqo.AddPropertyToRetrieve(classObj, classObj["DisplayName"]);
            oqo.AddPropertyToRetrieve(classObj, classObj["Title"]);
            oqo.AddPropertyToRetrieve(classObj, classObj["Category"]);
            oqo.AddPropertyToRetrieve(classObj, classObj["CreatedDate"]);
            oqo.AddPropertyToRetrieve(classObj, classObj["CreatedBy"]);
            oqo.AddPropertyToRetrieve(classObj, classObj["Tag"]);
            oqo.AddPropertyToRetrieve(classObj, classObj["ArticleId"]);
            oqo.AddPropertyToRetrieve(classObj, classObj["Abstract"]);
            oqo.AddPropertyToRetrieve(classObj, classObj["Keywords"]);


            return oqo;
        }

        /// <summary>
        /// Loads one article projection by id, including its content, its attachments and its
        /// rating. The content is picked in order: an HTML end-user stream if one exists, otherwise
        /// RTF converted to HTML when HasHTMLContent is not true. The current user's earlier vote
        /// is then added as UserHasVote.
        /// </summary>
        public EMObject GetKBDetails(Guid id)
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Info, "KB {0}", id);
                return sdkService.RunImpersonated(() =>
                {
                    var docWrap = new EMOWraperPortal(sdkService);

                    var projType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_KnowledgeArticle_ProjectionType];
                    string expression = string.Format(Constants.CriteriaGetObjectById, id);
                    ObjectProjectionCriteria articleCriteria = new ObjectProjectionCriteria(expression, projType, sdkService.MG);

                    // Retrieve properties
                    var oqo = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);

                    // Every article property is requested, following base classes and
                    // dereferencing extensions, so extension properties such as HTMLEndUserContent
                    // and HasHTMLContent come back too. File-attachment properties of the
                    // secure-reference type are filtered out.
                    oqo.AddPropertyRangeToRetrieve(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Knowledge_Article], sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Knowledge_Article].GetProperties(BaseClassTraversalDepth.Recursive, PropertyExtensionMode.Dereference));
                    oqo.AddPropertyRangeToRetrieve(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_FileAttachment], sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_FileAttachment].GetProperties(BaseClassTraversalDepth.Recursive).Where(prop => prop.Type != ManagementPackEntityPropertyTypes.SecurePropertyReference));
                    oqo.AddPropertyRangeToRetrieve(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_StarRating], sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_StarRating].GetProperties(BaseClassTraversalDepth.Recursive));

                    var rel = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_Knowledge_DocumentHasAverageRating];
                    var reader = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(articleCriteria, oqo);
                    // The first projection the reader returns is taken as the article.
                    var articleProj = reader.GetData(0);
                    var article = docWrap.WrapObject(articleProj, projType);
                    string parsedEndUserContent = "";

                    // ContainsProperty is checked first because the HTML extension property may
                    // not be present on the object. The stream itself is read as a string through
                    // the wrapped article rather than from the raw value.
                    if (articleProj.Object.ContainsProperty(null, "HTMLEndUserContent") && articleProj.Object[null, "HTMLEndUserContent"].Value != null
                        && articleProj.Object[null, "HTMLEndUserContent"].Value is Stream)
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Get KB content as HTML...");
                        parsedEndUserContent = article.GetValue<string>("HTMLEndUserContent");

                    }
                    else if ((articleProj.Object[null, "HasHTMLContent"].Value is bool && (bool)articleProj.Object[null, "HasHTMLContent"].Value) == false)
                    {
                        // This RTF branch is reached only when HasHTMLContent is not a true bool.
                        // For example, a null HasHTMLContent makes (false && ...) == false
                        // evaluate to true, so the RTF is converted. If HasHTMLContent is true but
                        // no HTML stream was found, parsedEndUserContent stays empty.
                        if (articleProj.Object[null, "EndUserContent"].Value != null && articleProj.Object[null, "EndUserContent"].Value is Stream)
                        {
                            tracer.WriteTrace(LogTraceLevel.Info, "Star parsing KB content...");
                            Stream endUserContentStream = (Stream)articleProj.Object[null, "EndUserContent"].Value;
                            parsedEndUserContent = sdkService.RTfStreamToHtml(endUserContentStream);
                        }
                    }

                    // Vote lookup happens only when the article already has an average-rating
                    // component. Articles that have never been rated skip it.
                    if (articleProj[rel.Target] != null && articleProj[rel.Target].Count > 0)
                    {
                        try
                        {
                            tracer.WriteTrace(LogTraceLevel.Info, "Get rating for KB...");
                            var ratingProj = articleProj[rel.Target].FirstOrDefault();
                            // With no resolved current user, no vote information is added and the
                            // article is still returned.
                            var userClass = sdkService.CacheHelper.EMOCurrentUser?.Object;
                            if (userClass != null)
                            {
                                // Looks for the vote relationship from this rating object to the
                                // current user, the kind SaveKBRating creates. If several exist,
                                // only the first one returned is used.
                                var criteria = new EnterpriseManagementRelationshipObjectGenericCriteria($"RelationshipId = '{Constants.Rel_Jaldania_KBRatingMadeByUser}' and SourceObjectId = '{ratingProj.Object.Id}' and TargetObjectId = '{userClass.Id}'");
                                var relObj = sdkService.MG.EntityObjects.GetRelationshipObjects<EnterpriseManagementObject>(criteria, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None)).FirstOrDefault();
                                if (relObj != null)
                                {
                                    tracer.WriteTrace(LogTraceLevel.Info, "Try to add vote clientDateValue...");
                                    if (relObj[null, "VoteValue"] != null)
                                    {
                                        article.Add("UserHasVote", relObj[null, "VoteValue"].Value);
                                    }
                                    else
                                    {
                                        // Diagnostic path: the relationship exists but its
                                        // VoteValue property entry is missing, so every property
                                        // is logged. Errors raised while logging are written to
                                        // the trace and swallowed, so the article is still
                                        // returned.
                                        tracer.WriteTrace(LogTraceLevel.Error, "relObj[null, \"VoteValue\"] is NULL!!! ");
                                        try
                                        {
                                            var listProperty = relObj.GetProperties();
                                            tracer.WriteTrace(LogTraceLevel.Info, "listProperty count: " + listProperty.Count.ToString());
                                            foreach (var property in listProperty)
                                            {
                                                tracer.WriteTrace(LogTraceLevel.Info, "Property: {0} = {1}", property.Name, relObj[property]);
                                            }
                                        }
                                        catch(Exception ex)
                                        {
                                            tracer.WriteTrace(LogTraceLevel.Error, "Unable to get property list: " + ex.Message);
                                        }
                                    }
                                                                    
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the rating lookup is logged with its message and
                            // stack trace, then rethrown, so the whole call fails.
                            tracer.WriteTrace(LogTraceLevel.Error, ex.Message);
                            tracer.WriteTrace(LogTraceLevel.Error, ex.StackTrace);
                            throw ex;
                        }
                    }

                    tracer.WriteTrace(LogTraceLevel.Info, "Return wrapped object");
                    // ParsedEndUserContent is always added. It is an empty string when neither
                    // content branch produced anything.
                    article.Add("ParsedEndUserContent", parsedEndUserContent);
                    return article;
                });
            }
        }

        /// <summary>
        /// Same pipeline as GetKBTree, but with the featured-articles criteria template. The
        /// wrapped reader is returned as a flat list with no tree.
        /// </summary>
        public List<EMObject> GetFeaturedKB()
        {
            using (Tracer tracer = new Tracer())
            {
                return sdkService.RunImpersonated(() =>
                {
                    var articleReader = GetKBReader(Constants.Criteria_GetKBFeaturedWithLCIDFilter);
                    EMOWraper portalWrapper = new EMOWraperPortal(sdkService);

                    var projType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_KnowledgeArticle_ProjectionType];
                    return portalWrapper.WrapEmopReader(articleReader, projType);
                });
            }
        }

        public List<EMObject> GetRecentlyPublishedKB()
        {
            using (Tracer tracer = new Tracer())
            {
                return sdkService.RunImpersonated(() =>
                {
                    var articleReader = GetKBReader(Constants.Criteria_GetKBRecentlyPublishedWithLCIDFilter);
                    EMOWraper portalWrapper = new EMOWraperPortal(sdkService);

                    var projType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_KnowledgeArticle_ProjectionType];
                    // Caps the result at the first five projections the reader returns. For
                    // example, 12 matches give GetRange(0, 5), and 3 matches give GetRange(0, 3).
                    return portalWrapper.WrapEmopReader(articleReader.GetRange(0, articleReader.Count > 5 ? 5 : articleReader.Count), projType);
                });
            }
        }
        
        public List<EMObject> GetKBArticles(Guid articleId)
        {
            using (Tracer tracer = new Tracer())
            {
                return sdkService.RunImpersonated(() =>
                {
                    // The articleId value is compared to Category with Under, so this returns
                    // articles filed under that category. They must also equal a fixed Status
                    // value, differ from a fixed ObjectStatus value, and have locale 0 or one of
                    // the user's languages. {{0}} is an escaped brace in the interpolated string,
                    // so it stays a literal {0} for GetKBReader to fill with the language
                    // conditions.
                    string expression = $@"<Criteria  xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
<Reference Id=""System.Knowledge.Library"" Version=""7.5.1561.0"" PublicKeyToken=""31bf3856ad364e35"" Alias=""KB"" />
<Reference Id=""System.Library"" Version=""7.5.1561.0"" PublicKeyToken=""31bf3856ad364e35"" Alias=""System"" />
<Expression>
    <And>
    <Expression>
            <SimpleExpression>
                <ValueExpressionLeft>
                    <Property>$Context/Property[Type='KB!System.Knowledge.Article']/Category$</Property>
                </ValueExpressionLeft>
                <Operator>Under</Operator>
                <ValueExpressionRight>
                    <Value>{articleId}</Value>
                </ValueExpressionRight>
            </SimpleExpression>
        </Expression>
        <Expression>
            <SimpleExpression>
                <ValueExpressionLeft>
                    <Property>$Context/Property[Type='KB!System.Knowledge.Article']/Status$</Property>
                </ValueExpressionLeft>
                <Operator>Equal</Operator>
                <ValueExpressionRight>
                    <Value>761b8724-8307-8f26-3dc5-cf017922b603</Value>
                </ValueExpressionRight>
            </SimpleExpression>
        </Expression>
        <Expression>
            <SimpleExpression>
                <ValueExpressionLeft>
                    <Property>$Context/Property[Type='System!System.ConfigItem']/ObjectStatus$</Property>
                </ValueExpressionLeft>
                <Operator>NotEqual</Operator>
                <ValueExpressionRight>
                    <Value>47101E64-237F-12C8-E3F5-EC5A665412FB</Value>
                </ValueExpressionRight>
            </SimpleExpression>
        </Expression>
        <Expression>        
           <Or>
               <Expression>
                <SimpleExpression>
                    <ValueExpressionLeft>
                        <Property>$Context/Property[Type='KB!System.Knowledge.Article']/PrimaryLocaleID$</Property>
                    </ValueExpressionLeft>
                    <Operator>Equal</Operator>
                    <ValueExpressionRight>
                        <Value>0</Value>
                    </ValueExpressionRight>
                </SimpleExpression>
              </Expression>
              {{0}}
            </Or>
        </Expression>
    </And>

</Expression>
</Criteria>";

                    var articleReader = GetKBReader(expression);
                    EMOWraper portalWrapper = new EMOWraperPortal(sdkService);

                    var projType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_KnowledgeArticle_ProjectionType];
                    return portalWrapper.WrapEmopReader(articleReader, projType);
                });
            }
        }

        /// <summary>
        /// A negative rating means comment only: the totals and the vote relationship are left
        /// alone, but a comment entry is still appended. Nothing is saved until article.Commit, so
        /// a throw before that point leaves the store unchanged.
        /// </summary>
        public void SaveKBRating(Guid kbId, int rating, string comment)
        {
            using (Tracer tracer = new Tracer())
            {
                sdkService.RunImpersonated(() =>
                {
                    var projType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_KnowledgeArticle_ProjectionType];
                    var ratingRel = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_Knowledge_DocumentHasAverageRating];

                    var articleCriteria = new ObjectProjectionCriteria(string.Format(Constants.CriteriaGetObjectById, kbId), projType, sdkService.MG);
                    var articleReader = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(articleCriteria, ObjectQueryOptions.Default);
                    var article = articleReader.FirstOrDefault();
                    if (article == null)
                        throw new ObjectNotFoundException(typeof(EnterpriseManagementObjectProjection), kbId);

                    // When the article has no rating component yet, one is created with zero
                    // totals and attached to the projection. It is then written together with the
                    // article on commit.
                    if (article[ratingRel.Target].Count() == 0)
                    {
                        // Create new rating obj
                        var clsRating = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_StarRating];
                        var ratingObj = new CreatableEnterpriseManagementObject(sdkService.MG, clsRating);
                            ratingObj[null, "Id"].Value = Guid.NewGuid().ToString();
                            ratingObj[null, "TotalRatingStars"].Value = 0;
                            ratingObj[null, "TotalRatingCount"].Value = 0;
                            ratingObj[null, "RatingComments"].Value = "";
                        article.Add(ratingObj, ratingRel.Target);
                    }

                    // Reads the rating component back, whether it was just added above or already
                    // existed.
                    var ratingProj = article[ratingRel.Target].FirstOrDefault();
                        
                    // update rating value
                    if (rating >= 0)
                    {
                        // TotalRatingStars holds the rounded running average, not a sum. For
                        // example, stored 4 with count 2 plus a new rating of 1 gives (8 + 1) / 3
                        // = 3.0, so the new values are 3 and count 3. Stored 4 with count 1 plus a
                        // rating of 5 gives 4.5, which Math.Round's default to-even rounding turns
                        // into 4.
                        double TotalRatingStars = (int)ratingProj.Object[null, "TotalRatingStars"].Value;
                        int TotalRatingCount = (int)ratingProj.Object[null, "TotalRatingCount"].Value;
                        double newRating = (TotalRatingStars * TotalRatingCount + rating) / (TotalRatingCount + 1);

                        ratingProj.Object[null, "TotalRatingStars"].Value = (int)Math.Round(newRating);
                        ratingProj.Object[null, "TotalRatingCount"].Value = ++TotalRatingCount;

                    }
                    // User comment
                    string comments = string.Format("Date: {0}, ", DateTime.Now.ToString(sdkService.UserCulture));

                    // A missing current user aborts the call before commit, so neither the rating
                    // nor the comment is saved.
                    if (sdkService.CacheHelper.EMOCurrentUser == null)
                        throw new Exception("Current user for not found");
                    var currentUser = sdkService.CacheHelper.EMOCurrentUser.Object;
                    if (currentUser != null)
                    {
                        comments += string.Format("User: {0}, ", currentUser.DisplayName);

                    }
                    // Each entry looks like "Date: ..., User: ..., Rating: 5", then "Comments:"
                    // and the text on the following lines, ending with a blank line. A negative
                    // rating is shown as "-".
                    comments += string.Format("Rating: {0}\r\nComments: \r\n{1}\r\n\r\n", (rating < 0) ? "-" : rating.ToString(), comment);

                    string newComments = ((ratingProj.Object[null, "RatingComments"].Value ?? string.Empty) as string) + comments;
                    // The log keeps only its last 4000 characters, so the oldest entries are cut
                    // from the front. For example, a 4100-character log loses its first 100
                    // characters.
                    if (newComments.Length > 4000)
                    {
                        newComments = newComments.Substring(newComments.Length - 4000);
                    }
                    ratingProj.Object[null, "RatingComments"].Value = newComments;
                    var relVote = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_Jaldania_KBRatingMadeByUser];
                    // Commit changes
                    article.Commit();
                    // The vote is committed after the article, so a rating object created in this
                    // same call already exists when the relationship pointing at it is written.
                    // Each non-negative rating adds a new relationship.
                    if (rating >= 0)
                    {
                        var relObj = new CreatableEnterpriseManagementRelationshipObject(sdkService.MG, relVote);
                        relObj[null, "VoteValue"].Value = rating;
                        relObj.SetSource(ratingProj.Object);
                        relObj.SetTarget(currentUser);

                        relObj.Commit();
                    }
                });
            }
        }

        /// <summary>
        /// Fetches only the two content streams and HasHTMLContent for the article. Both are
        /// converted from RTF to HTML only when HasHTMLContent is not true, and otherwise both are
        /// returned empty. The dictionary always contains exactly these two keys.
        /// </summary>
        public Dictionary<string, string> GetKBRTFContent(Guid kbId)
        {
            using (Tracer tracer = new Tracer())
            {
                return sdkService.RunImpersonated(() =>
                {
                    var classKB = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Knowledge_Article];
                    var classHTML = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Knowledge_Article_HTML_Extension];
                    var articleOqo = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                    articleOqo.AddPropertyToRetrieve(classKB, classKB["EndUserContent"]);
                    articleOqo.AddPropertyToRetrieve(classKB, classKB["AnalystContent"]);
                    articleOqo.AddPropertyToRetrieve(classKB, classHTML["HasHTMLContent"]);
                    // Retrieve properties
                    var emoArticle = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(kbId, articleOqo);

                    string endUserContent = "";
                    string analystContent = "";

                    // For example, HasHTMLContent = true skips conversion and returns two empty
                    // strings. Null or false converts whichever of the two streams is present.
                    if ((emoArticle[null, "HasHTMLContent"].Value is bool && (bool)emoArticle[null, "HasHTMLContent"].Value) == false)
                    {

                        var contentStream = emoArticle[null, "EndUserContent"].Value as Stream;
                        if (contentStream != null)
                            endUserContent = sdkService.RTfStreamToHtml(contentStream);

                        var analystContentStream = emoArticle[null, "AnalystContent"].Value as Stream;
                        if (analystContentStream != null)
                            analystContent = sdkService.RTfStreamToHtml(analystContentStream);
                    }
                    return new Dictionary<string, string>
                    {
                        { "EndUserContent", endUserContent },
                        { "AnalystContent", analystContent }
                    };
                });
            }
        }

        /// <summary>
        /// Searches in two stages. It first finds matching article ids, by full-text criteria or by
        /// an OData substring filter. It then reloads those ids through GetKBReader, so the results
        /// also pass the language filter and carry the list property set.
        /// </summary>
        public List<EMObject> SearchKb(string searchString, bool disableFullSearch)
        {
            using (Tracer tracer = new Tracer())
            {
                return sdkService.RunImpersonated(() =>
                {
                    // The search text is inserted into XML criteria, so XML special characters are
                    // escaped first. For example, "a<b" becomes "a&lt;b".
                    string criteriaString = string.Format(Constants.Criteria_SearchKBFullText, SecurityElement.Escape(searchString));

                    var objClass = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Knowledge_Article];

                    ObjectQueryOptions oqo = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);

                    EnterpriseManagementObjectCriteria crit = new EnterpriseManagementObjectCriteria(criteriaString, objClass, sdkService.MG);
                    IObjectReader<EnterpriseManagementObject> articleReader = null;


                    // The substring filter searches the configured property list, or the defaults
                    // when that list is null or empty. For example, fields Title and Keywords with
                    // input O'Neil give "substringof(Title/Value, 'O''Neil') or
                    // substringof(Keywords/Value, 'O''Neil')", because quotes are doubled for the
                    // OData literal.
                    if (disableFullSearch)
                    {
                        var qh = new ODataSdkQuery(sdkService);

                        string expression = LanguageHelper.BuildExpressionWithLanguages(Constants.Criteria_GetKBWithLCIDFilter, "$Context/Property[Type='KB!System.Knowledge.Article']/PrimaryLocaleID$", sdkService);

                        string[] kbSearchFields = (sdkService.PortalSettings.EndUserPortalSettings.KBNonFullTextSearchProperties?.Length > 0)
                            ? sdkService.PortalSettings.EndUserPortalSettings.KBNonFullTextSearchProperties
                            : sdkService.PortalSettings.EndUserPortalSettings.KBNonFullTextSearchPropertiesDefaults;
                        string filter = string.Join(" or ", kbSearchFields.Select(s => "substringof(" + s + "/Value, '" + searchString.Replace("'", "''") + "')"));
                        articleReader = qh.GetEMOReader(objClass, null, new ODataQueryParams { Filter = filter }, expression, oqo);
                    }
                    else
                    {
                        try
                        {
                            articleReader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(crit, oqo);
                        }
                        catch(Exception ex)
                        {
                            // A failure to create the full-text reader is replaced by a localized
                            // help message. The original exception is kept as the inner exception.
                            throw new Exception(sdkService.GlobalLocalizer["EndUserKBAdnvancedSearchHelp"], ex);
                        }
                    }
                    // Only the ids are kept from this first reader. Its options request no
                    // properties.
                    var guidList = articleReader.Select(e => e.Id).ToList();
                    if (guidList.Count == 0)
                    {
                        // With no matches, an empty list is returned, so no id criteria with zero
                        // values is ever built.
                        return new List<EMObject>();
                    }
                    else
                    {

                        oqo = GetKbOptions();
                        var classRating = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_StarRating];
                        oqo.AddPropertyToRetrieve(classRating, classRating["TotalRatingStars"]);

                        // Ids are written in "D" format, one <Value> element per line, into the id
                        // criteria template. GetKBReader then adds the language filter on top.
                        string kbIdCritString = string.Format(Constants.Criteria_GetKBByIdsWithLCIDFilter, string.Join("\r\n", guidList.Select(i => $"<Value>{i:D}</Value>")));
                        IObjectProjectionReader<EnterpriseManagementObject> articleReaderProj = GetKBReader(kbIdCritString);
                        var portalWrapper = new EMOWraperPortal(sdkService);
                        var projType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_KnowledgeArticle_ProjectionType];
                        return portalWrapper.WrapEmopReader(articleReaderProj, projType);
                    }
                });
            }
        }

        /// <summary>
        /// Runs without RunImpersonated and loads the object with default options. Anything that is
        /// missing or is not a knowledge article raises ObjectNotFoundException.
        /// </summary>
        public void IncreaseViewsCounter([FromQuery] Guid kbId)
        {
            var classKB = this.sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Knowledge_Article];
            var obj = this.sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(kbId, ObjectQueryOptions.Default);
            if (obj == null || !obj.IsInstanceOf(classKB))
                throw new ObjectNotFoundException(typeof(EnterpriseManagementObject), kbId);
            // A missing or non-int ViewsCount counts as 0, so the first view stores 1. The new
            // value is written back with Commit.
            int viewsCount = (obj[null, "ViewsCount"].Value as int?) ?? 0;
            obj[null, "ViewsCount"].Value = ++viewsCount;
            obj.Commit();
        }

    }
}

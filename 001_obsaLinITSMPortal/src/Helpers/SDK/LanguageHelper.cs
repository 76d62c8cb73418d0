/*
 * Builds an SCSM criteria fragment that matches a language property against several locale ids so
 * queries fall back across languages. It adds one Equal expression for the user's UI culture and
 * for each of its parent cultures up to the invariant culture, then one for each culture whose
 * three-letter Windows name matches the connection language, skipping exact duplicates. The joined
 * expressions are substituted into the caller's format string, whose wrapper decides how they
 * combine.
 */
using Microsoft.EnterpriseManagement.Configuration;
using System.Collections.Generic;
using System.Linq;
using obsaLin.ITSMPortal.Models.SDK;
using System.Globalization;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    public class LanguageHelper
    {
        public const string KbLanguageLcidProperty = "$Context/Property[Type='KB!System.Knowledge.Article']/PrimaryLocaleID$";
        public const string AnnouncementLanguageProperty = "$Context/Property[Type='obsaLinPortal!obsaLin.System.Announcement.Item.PortalExtension']/Language$";

        /// <summary>
        /// Goes through the list of languages and creates an expression to enable language fallback
        /// Results with logic = Or
        /// </summary>
        /// <param name="formatedCriteria"></param>
        /// <param name="property"></param>
        /// <param name="sdkService"></param>
        /// <returns></returns>
        public static string BuildExpressionWithLanguages(string formatedCriteria, string property, ISdkService sdkService)
        {
            using (new Tracer())
            {
                List<string> exprList = new List<string>();
                // Example: de-AT yields LCID 3079, then its parent de yields 7, and the loop ends
                // at the invariant culture; the loop relies on the parent chain reaching
                // InvariantCulture.
                for (var culture = sdkService.UserUICulture; culture != CultureInfo.InvariantCulture; culture = culture.Parent)
                {
                    exprList.Add(
                        $@"<Expression>
        <SimpleExpression>
            <ValueExpressionLeft>
                <Property>{property}</Property>
            </ValueExpressionLeft>
            <Operator>Equal</Operator>
            <ValueExpressionRight>
                <Value>{culture.LCID}</Value>
            </ValueExpressionRight>
        </SimpleExpression>
    </Expression>");
                }
                // The connection language can differ from the UI culture, so its cultures are
                // added as further fallbacks.
                var threeLangCode = sdkService.MG.ConnectionSettings.ThreeLetterWindowsLanguageName;
                if (!string.IsNullOrEmpty(threeLangCode))
                {
                    // Several cultures can share one three-letter name, and each of them adds its
                    // own expression.
                    var cultureInfos = CultureInfo.GetCultures(CultureTypes.AllCultures).Where(cult => cult.ThreeLetterWindowsLanguageName == threeLangCode);
                    foreach (var culture in cultureInfos)
                    {
                        if (culture == null)
                        {
                            continue;
                        }

                        var newExpr = $@"<Expression>
        <SimpleExpression>
            <ValueExpressionLeft>
                <Property>{property}</Property>
            </ValueExpressionLeft>
            <Operator>Equal</Operator>
            <ValueExpressionRight>
                <Value>{culture.LCID}</Value>
            </ValueExpressionRight>
        </SimpleExpression>
    </Expression>";

                        // Comparing the full text removes expressions the parent-chain loop
                        // already added for the same LCID.
                        if (!exprList.Contains(newExpr))
                        {
                            exprList.Add(newExpr);
                        }
                    }
                }

                // formatedCriteria must contain a {0} placeholder, and any literal braces in it
                // must be doubled, because string.Format fills it.
                return string.Format(formatedCriteria, string.Join("", exprList.ToArray()));
            }
        }
    }
}

/*
 * Opens the Incident class from the data folder's management group. Checks that the OData helper
 * turns a two-clause filter into criteria XML: an And of a Like and an Equal, each property
 * qualified by the class that declares it.
 */
using obsaLin.ITSMPortal.Models.OData;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    public class ODataExpressionHelperTests
    {
        [Fact]
        public void TurnsAnODataFilterIntoCriteriaXml()
        {
            // Connect sets the process-wide data folder variable before opening the group, so the
            // class comes from the build output's ScsmData.
            var incident = PortalData.Connect().EntityTypes.GetClass(Constants.Class_System_WorkItem_Incident);

            var criteria = new ODataClassExpressionHelper(incident).BuildFilterExpression(null, "substringof('x',Title/Value) and Priority/Value eq 2", false);

            // Title of System.WorkItem like %x%, and Priority of System.WorkItem.TroubleTicket equal to 2.
            Assert.Matches("<Property>\\$Context/Property\\[Type='" + Constants.Class_System_WorkItem + "'\\]/[^$]+\\$</Property></ValueExpressionLeft><Operator>Like</Operator><ValueExpressionRight><Value>%x%</Value>", criteria);
            Assert.Matches("<Property>\\$Context/Property\\[Type='" + Constants.Class_System_WorkItem_TroubleTicket + "'\\]/[^$]+\\$</Property></ValueExpressionLeft><Operator>Equal</Operator><ValueExpressionRight><Value>2</Value>", criteria);
            Assert.StartsWith("<Criteria xmlns=\"http://Microsoft.EnterpriseManagement.Core.Criteria/\"><Expression><And>", criteria);
        }
    }
}

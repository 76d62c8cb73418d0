/*
 * Reads a small semicolon-separated file with a header row through CSVReader, configured from the
 * same XML details an external query question holds. It checks that OData-style filters and
 * ordering select and sort the file's rows.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    public class CSVReaderTests
    {
        [Fact]
        public void ReadsTheRowsOfACsvFileThatMatchTheFilter()
        {
            // A temporary file holds three rows under the Name and Floor headers.
            var csv = Path.GetTempFileName();
            File.WriteAllText(csv, "Name;Floor\nPrinter 1;2\nScanner;2\nPrinter 2;3\n");
            // An external query question's details as the request offering holds them.
            var config = new ExternalQueryFieldConfiguration(XElement.Parse(
                "<Details><Columns><Column Name='Name' DisplayName='Name' Type='string' /><Column Name='Floor' DisplayName='Floor' Type='string' /></Columns>" +
                "<CSVConfiguration><CSVPath>" + csv + "</CSVPath><CSVDelimiter>;</CSVDelimiter><CSVHasHeaders>true</CSVHasHeaders></CSVConfiguration></Details>"));

            // 'printer' in lower case still matches both printers, and Count is the number of
            // matching rows: two of the three.
            var data = new CSVReader(config).GetData(new ODataQueryParams { Filter = "substringof('printer',Name)", OrderBy = "Name desc" });

            Assert.Equal(new[] { "Printer 2", "Printer 1" }, data.Items.Select(i => (string)i["Name"]).ToArray());
            Assert.Equal(2, data.Count);

            // Two conditions on one column: a row matching either is kept.
            data = new CSVReader(config).GetData(new ODataQueryParams { Filter = "startswith(Name,'Scan') or endswith(Name,' 2')" });
            // Without an ordering, the rows keep the file's order.
            Assert.Equal(new[] { "Scanner", "Printer 2" }, data.Items.Select(i => (string)i["Name"]).ToArray());
            File.Delete(csv);
        }
    }
}

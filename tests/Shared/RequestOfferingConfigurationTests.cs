/*
 * Parses request offering configuration XML into typed settings and pins down its edge cases.
 * Settings are read by element name, and null or empty input gives the defaults. Booleans are
 * parsed strictly, the script id must be a Guid, and malformed XML throws.
 */
using System;
using System.Xml;
using Jaldania.ITSMPortal.Shared.RO;
using Xunit;

namespace ITSMPortal.Tests.Shared
{
    public class RequestOfferingConfigurationTests
    {
        [Fact]
        public void ReadsEverySettingOfAnOffering()
        {
            var id = Guid.NewGuid();
            // Booleans appear in both capitalisations, True and true. The script id is a fresh
            // Guid, so a match shows the value was really read and not defaulted.
            var config = new RequestOfferingConfiguration(
                "<Configuration><IsRedirectRO>True</IsRedirectRO><IsRedirectToNewTab> false </IsRedirectToNewTab>" +
                "<RedirectROUrl>http://localhost/ro</RedirectROUrl><IsOpenRODirectly>true</IsOpenRODirectly>" +
                "<IsUseSummary>True</IsUseSummary><ExternalValidationScriptId>" + id + "</ExternalValidationScriptId>" +
                "<ExternalValidationMessage>Not valid</ExternalValidationMessage></Configuration>");

            Assert.True(config.IsRedirectRO);
            Assert.False(config.IsRedirectToNewTab);
            Assert.Equal("http://localhost/ro", config.RedirectROUrl);
            Assert.True(config.IsOpenRODirectly);
            Assert.True(config.IsUseSummary);
            Assert.Equal(id, config.ExternalValidationScriptId);
            Assert.Equal("Not valid", config.ExternalValidationMessage);
        }

        [Fact]
        public void MissingElementsAndEmptyDataKeepTheDefaults()
        {
            // Null data and an empty root give the same defaults: flags false, and the URL and
            // script id null.
            foreach (var data in new[] { null, "<Configuration />" })
            {
                var config = new RequestOfferingConfiguration(data);
                Assert.False(config.IsRedirectRO);
                Assert.False(config.IsOpenRODirectly);
                Assert.Null(config.RedirectROUrl);
                Assert.Null(config.ExternalValidationScriptId);
            }
        }

        [Fact]
        public void AValueThatIsNotTrueOrFalseLeavesTheFlagFalse()
        {
            // The root element's name does not matter (C here), since only the setting names are
            // looked up; yes and 1 are not read as true.
            var config = new RequestOfferingConfiguration("<C><IsRedirectRO>yes</IsRedirectRO><IsUseSummary>1</IsUseSummary></C>");
            Assert.False(config.IsRedirectRO);
            Assert.False(config.IsUseSummary);
        }

        [Fact]
        public void ABadScriptIdIsIgnoredWithItsMessage()
        {
            var config = new RequestOfferingConfiguration(
                "<C><IsRedirectRO>True</IsRedirectRO><ExternalValidationScriptId>not-a-guid</ExternalValidationScriptId>" +
                "<ExternalValidationMessage>m</ExternalValidationMessage></C>");
            // A bad id also drops the validation message, but the other settings in the same XML
            // are still read.
            Assert.True(config.IsRedirectRO);
            Assert.Null(config.ExternalValidationScriptId);
            Assert.Null(config.ExternalValidationMessage);
        }

        [Fact]
        public void MalformedXmlThrows()
        {
            // Unlike null or empty input, ill-formed XML is not tolerated: the unclosed
            // IsRedirectRO element raises an XmlException or one of its subclasses.
            Assert.ThrowsAny<XmlException>(() => new RequestOfferingConfiguration("<C><IsRedirectRO>True</C>"));
        }
    }
}

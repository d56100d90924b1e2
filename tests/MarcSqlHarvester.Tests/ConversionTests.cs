/*
 * Checks the conversion steps without a database: the URI transform splits an address into file
 * name and extension, Convert parses a raw record string into a MARC21 slim record, and the XSL
 * transformer turns that record into MODS. The last two tests share Record, so the MODS test rests
 * on Convert's output too.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using LibraryDB;
using Solverel.Mods;
using Solverel.Vivaldi.Library;
using Xunit;

namespace MarcSqlHarvester.Tests
{
    public class ConversionTests
    {
        static readonly XNamespace Marc = "http://www.loc.gov/MARC21/slim";
        static readonly XNamespace Mods = "http://www.loc.gov/mods/v3";
        const string Record = "00123nam\u001E001  \u001Fab2\u001E24510\u001FaTitle\u001FbSub\u001FbMore\u001E500  \u001E";

        [Fact]
        public void UriTransformGivesFileNameAndExtensionWithoutDot()
        {
            var transform = new MarcSQLUriTransform();
            var uri = new Uri("http://host/docs/a1.pdf?x=1");
            // The query string and the dot are both dropped: a1.pdf?x=1 gives a1 and pdf.
            Assert.Equal("a1", transform.Transform(uri));
            Assert.Equal("pdf", transform.GetExtension(uri));
        }

        [Fact]
        public void ConvertKeepsFieldsWithSubfieldsInOrder()
        {
            var record = new MarcSQLMetadataRepository(new MarcSQLUriTransform()).Convert(Record);

            Assert.Equal(Marc + "record", record.Name);
            var control = Assert.Single(record.Elements(Marc + "controlfield"));
            Assert.Equal("001", (string)control.Attribute("tag"));
            Assert.Equal("b2", control.Value);
            // Single means only the 245 field may become a datafield, whatever else Record holds.
            var data = Assert.Single(record.Elements(Marc + "datafield"));
            Assert.Equal(new[] { "245", "1", "0" },
                new[] { "tag", "ind1", "ind2" }.Select(a => (string)data.Attribute(a)));
            Assert.Equal(new[] { "a:Title", "b:Sub", "b:More" },
                data.Elements(Marc + "subfield").Select(s => (string)s.Attribute("code") + ":" + s.Value));
        }

        [Fact]
        public void StoredRecordBecomesModsWithItsTitle()
        {
            var marc = new MarcSQLMetadataRepository(new MarcSQLUriTransform()).Convert(Record);
            // The stylesheet is the resource named by the type's namespace and name plus .xsl,
            // read from the type's own assembly.
            var mods = new XslMetadataTransformer(typeof(Marc21slim2mods)).Transform(marc);

            Assert.Equal(Mods + "mods", mods.Name);
            Assert.Equal("Title", mods.Element(Mods + "titleInfo").Element(Mods + "title").Value);
            // The 001 value b2 is expected back as the MODS record identifier.
            Assert.Equal("b2", mods.Descendants(Mods + "recordIdentifier").Single().Value);
        }
    }
}

/*
 * Looks up a MARC record by file name in the DOC table through an index on a configurable field,
 * parses its field and subfield separators into MARCXML elements, and runs the result through an
 * XSL transformer built from the Marc21slim2mods type. GetByUrl drives the chain: URI to file name
 * via the transform, then ReadRecord, Convert and the transformer; any failure along the way
 * yields null.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LibraryDB;
using Solverel.Mods;

namespace Solverel.Vivaldi.Library
{
    public class MarcSQLMetadataRepository : IXmlMetadataRepository
    {
        public string ConnectionStringName { get; set; }

        public string FileNameField { get; set; }

        private readonly XslMetadataTransformer transformer =
            new XslMetadataTransformer(typeof(Marc21slim2mods));

        /// <summary>
        /// Matches one field: a three-digit tag, two single-character indicators, then one or more
        /// subfields each starting with \x1F and a letter or digit code, with the value running
        /// lazily up to the next \x1F or the end.
        /// </summary>
        private Regex fieldRegex = new Regex(
            @"^(?<tag>\d{3})(?<i1>.)(?<i2>.)(?<subfield>\x1F(?<code>[\da-zA-Z])(?<value>.*?))+$",
            RegexOptions.Compiled);

        public MarcSQLMetadataRepository(IUriTransform uriTransform)
        {
            this.uriTransform = uriTransform;
        }

        public XElement GetByUrl(Uri url)
        {
            var filename = uriTransform.Transform(url);

            try
            {
                var record = ReadRecord(filename);
                if (record == null)
                {
                    return null;
                }

                return transformer.Transform(Convert(record));
            }
            catch
            {
                return null;
            }
        }

        private string MetadataQuery
        {
            get
            {
                var field = FileNameField ?? DefaultFileNameField;
                // Only letters, digits and underscores pass, an empty value included, since the
                // field becomes part of the SQL text through the template rather than a parameter.
                if (!Regex.IsMatch(field, "^[0-9A-Za-z_]*$"))
                {
                    throw new InvalidOperationException("Invalid file name field");
                }
                return MetadataQueryTemplate.With(field);
            }
        }

        public string ReadRecord(string filename)
        {
            var connectionString = 
                ConfigurationManager.ConnectionStrings[
                    ConnectionStringName ?? DefaultConnectionStringName].ConnectionString;
            using(var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(MetadataQuery, connection))
                {
                    // The file name is compared with LIKE, so wildcard characters in it can match
                    // more than one term.
                    command.Parameters.AddWithValue("fileName", filename);
                    var reader = command.ExecuteReader();
                    // When there is no row, GetString throws, which GetByUrl turns into null; a
                    // second row throws the error below.
                    reader.Read();
                    var record = reader.GetString(0);
                    if (reader.Read())
                    {
                        throw new InvalidOperationException(
                            String.Format("Several records for file name {0}",
                                filename));
                    }
                    return record;
                }
            }

        }
        public XElement Convert(string record)
		{
            // Fields are split on \x1E; any field the regex rejects, such as one with no \x1F
            // subfield, is dropped.
            var list = Regex.Split(record, "\x1E").
                    Select(field => new { field, match = fieldRegex.Match(field) }).
                    Where(f => f.match.Success).
                    Select(f => new { Tag = f.match.Groups["tag"].Value, f.match }).
					ToArray();

			// Tags starting with 00, except 000, become control fields; their text is the value
			// group's last capture, so for 008ab\x1Fxyz it is yz.
			var controlFields = list.
				Where(f => f.Tag != "000").
				Where(f => f.Tag.StartsWith("00")).
				Select(f => new XElement(Namespaces.Marc21 + "controlfield",
					new XAttribute("tag",f.Tag),
					f.match.Groups["value"].Value
				));

            var dataFields = list.
				Where(f => !f.Tag.StartsWith("00")).
				Select(f => new XElement(Namespaces.Marc21 + "datafield",
					new XAttribute("tag", f.Tag),
					new XAttribute("ind1",f.match.Groups["i1"].Value),
					new XAttribute("ind2",f.match.Groups["i2"].Value),
					GetSubfields(f.match)
				));

			// All control fields are emitted before all data fields, each group keeping the input
			// order.
			return new XElement(Namespaces.Marc21 + "record",
				controlFields,
				dataFields
			);
		}
        
        private IEnumerable<XElement> GetSubfields(Match match) {
            // The code and value groups capture once per subfield repetition, so capture i of each
            // belongs to the same subfield: 24510\x1FaTitle\x1Fbsub yields a=Title and b=sub.
            for (var i = 0; i < match.Groups["subfield"].Captures.Count;i++) {
                yield return new XElement(Namespaces.Marc21 + "subfield",
                    new XAttribute("code",match.Groups["code"].Captures[i]),
                    match.Groups["value"].Captures[i]
                );
            }
        }

        private const string DefaultConnectionStringName = "MarcSQL";
        private const string DefaultFileNameField = "900a";
        private const string MetadataQueryTemplate =
            "select ITEM from DOC where DOC.doc_id IN " +
            "(select idx{0}x.doc_id FROM idx{0}x " + 
            "inner join idx{0} on idx{0}.idx_id = idx{0}x.idx_id " +
            "where term like @fileName)";

        private readonly IUriTransform uriTransform;
    }
}

using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace LibraryDB
{
    /// <summary>
    /// Runs the stylesheet embedded beside a compiled stylesheet type, named by the type's
    /// namespace and name plus .xsl.
    /// </summary>
    public class XslMetadataTransformer
    {
        public XslMetadataTransformer(Type stylesheetType)
        {
            var name = stylesheetType.Namespace + "." + stylesheetType.Name + ".xsl";
            using (var stream = stylesheetType.Assembly.GetManifestResourceStream(name))
            using (var reader = XmlReader.Create(stream))
            {
                transform.Load(reader);
            }
        }

        public XElement Transform(XElement metadata)
        {
            var result = new XDocument();
            using (var writer = result.CreateWriter())
            {
                transform.Transform(metadata.CreateReader(), writer);
            }
            return result.Root;
        }

        private readonly XslCompiledTransform transform = new XslCompiledTransform();
    }
}

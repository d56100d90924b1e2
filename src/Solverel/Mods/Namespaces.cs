/*
 * Shares the MARC21 slim XML namespace for building element names.
 */
using System.Xml.Linq;

namespace Solverel.Mods
{
    public static class Namespaces
    {
        public static readonly XNamespace Marc21 = "http://www.loc.gov/MARC21/slim";
    }
}

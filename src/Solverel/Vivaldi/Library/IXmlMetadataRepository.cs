/*
 * Looks up XML metadata by URL; tests expect null without a match.
 */
using System;
using System.Xml.Linq;

namespace Solverel.Vivaldi.Library
{
    public interface IXmlMetadataRepository
    {
        XElement GetByUrl(Uri url);
    }
}

using System;
using System.IO;
using Solverel.Vivaldi.Library;

namespace LibraryDB
{
    class MarcSQLUriTransform : IUriTransform
    {
        /// <summary>
        /// Claims every uri, whatever its scheme.
        /// </summary>
        public bool AppliesTo(Uri uri)
        {
            return true;
        }

        /// <summary>
        /// Keeps only the last path segment without extension, e.g. /docs/a1.pdf gives a1.
        /// </summary>
        public string Transform(Uri uri)
        {
            return Path.GetFileNameWithoutExtension(uri.LocalPath);
        }

        public string GetExtension(Uri uri){
            // Without the leading dot, e.g. pdf, the form stored in mobject.typ.
            return Path.GetExtension(uri.LocalPath).TrimStart('.');
        }
    }
}

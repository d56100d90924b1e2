/*
 * Checks whether a URI applies, then turns it into a string.
 */
using System;

namespace Solverel.Vivaldi.Library
{
    public interface IUriTransform
    {
        bool AppliesTo(Uri uri);

        string Transform(Uri uri);
    }
}

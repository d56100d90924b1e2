/*
 * Gives the file source serving the files behind a URI.
 */
using System;

namespace Solverel.Vivaldi.Library
{
    public interface IFileSourceFactory
    {
        IFileSource GetFileSource(Uri uri);
    }
}

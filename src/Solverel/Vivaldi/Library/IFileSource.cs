/*
 * Indexed files: a count, then each index's name, optional modification time and saving.
 */
using System;
using System.IO;

namespace Solverel.Vivaldi.Library
{
    public interface IFileSource
    {
        int FilesCount { get; }

        string FileName(int index);

        DateTimeOffset? ModificationTime(int index);

        void SaveFile(int index, FileInfo fileInfo);
    }
}

/*
 * Tests expect it from SaveFile once a listed row is deleted.
 */
using System;

namespace Solverel.Vivaldi.Domain
{
    public class DocumentNotExistException : Exception
    {
    }
}

using System;
using System.IO;
using LibraryDB;
using Xunit;

namespace MarcSqlHarvester.Tests
{
    public class ProgramTests
    {
        /// <summary>Runs the program's Main as the command line does and returns what it printed.</summary>
        internal static string[] Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(MarcSQLUriTransform).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void WrongArgumentCountGivesTwo()
        {
            Assert.Equal(new[] { "2", "Wrong number of arguments" }, Run("MarcSQL"));
        }
    }
}

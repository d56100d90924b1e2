/*
 * Builds a MarcSQLFileSource for a URI: the connection string is looked up in the application
 * configuration by ConnectionStringName, MarcSQL when unset; the name template is the transform's
 * result for the URI; and the extension is FileExtension, pdf when unset.
 */
using System;
using System.Configuration;

namespace Solverel.Vivaldi.Library
{
    public class MarcSQLFileSourceFactory : IFileSourceFactory
    {
        public MarcSQLFileSourceFactory(IUriTransform uriTransform)
        {
            this.uriTransform = uriTransform;
        }

        public string ConnectionStringName { get; set; }

        public string FileExtension { get; set; }

        public IFileSource GetFileSource(Uri uri)
        {
            return new MarcSQLFileSource(
                ConfigurationManager.ConnectionStrings[
                    ConnectionStringName ?? DefaultConnectionStringName].ConnectionString,
                uriTransform.Transform(uri),
                FileExtension ?? DefaultFileExtension);
        }

        private const string DefaultConnectionStringName = "MarcSQL";
        private const string DefaultFileExtension = "pdf";

        private readonly IUriTransform uriTransform;
    }
}

/*
 * Supplies server certificates by host name for the TLS handshake. SelectCertificate matches the
 * LocalCertificateSelectionCallback signature and answers from an in-memory map. When SearchPath
 * is set, it falls back to loading "<host>.pem" from that directory. A certificate found on disk
 * is cached in the map, so later handshakes for that host do not read the file again.
 */
namespace bralatra.http.cert
{
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;
    using System.IO;


    public class CertContainer
    {
        /// <summary>
        /// Keyed by the exact targetHost string; AddCertificate overwrites any existing entry for
        /// the same host.
        /// </summary>
        Dictionary<string, X509Certificate> certificates = new Dictionary<string, X509Certificate>();

        public string SearchPath { get; set; }

        public CertContainer()
        {
        }

        public CertContainer( string searchPath ) 
        {
            SearchPath = searchPath;
        }

        public void AddCertificate( string targetHost, X509Certificate certificate) => certificates[targetHost] = certificate;

        public virtual X509Certificate LookupCertificate( string targetHost)
        {
            // An empty SearchPath means the working directory. For example, SearchPath "certs" and
            // host "example.org" resolve to <cwd>/certs/example.org.pem.
            var basePath = Path.GetFullPath(SearchPath == string.Empty ? "." : SearchPath);
            if (!Path.EndsInDirectorySeparator(basePath))
                basePath += Path.DirectorySeparatorChar;
            var certFile = Path.GetFullPath(Path.Combine(basePath, $"{targetHost}.pem" ));
            // A host name containing ".." or separators can resolve outside basePath; such a path
            // yields null instead of a file read.
            if (!certFile.StartsWith(basePath, System.StringComparison.Ordinal))
                return null;
            if (File.Exists( certFile ))
                return X509Certificate.CreateFromCertFile(certFile);
            return null;
        }

        public X509Certificate SelectCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers )
        {
            if (!certificates.ContainsKey(targetHost))
            {
                // With SearchPath null, only certificates added through AddCertificate are served.
                // An unknown host gets null, and the lookup is tried again on the next handshake.
                if (SearchPath != null)
                {
                    var certificate = LookupCertificate(targetHost);
                    if (certificate != null)
                        certificates[targetHost] = certificate;
                    else
                        return null;
                }
                else
                    return null;
            }

            return certificates[targetHost];
        }
    }
}

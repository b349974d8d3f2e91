namespace bralatra.http.cert
{
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;
    using System.IO;


    public class CertContainer
    {
        Dictionary<string, X509Certificate> certificates = new Dictionary<string, X509Certificate>();

        public string SearchPath { get; set; }

        public CertContainer()
        {
        }

        public CertContainer( System.String searchPath ) 
        {
            SearchPath = searchPath;
        }

        public void AddCertificate( System.String targetHost, X509Certificate certificate) => certificates[targetHost] = certificate;

        public virtual X509Certificate LookupCertificate( System.String targetHost)
        {
            var basePath = Path.GetFullPath(SearchPath == string.Empty ? "." : SearchPath);
            if (!Path.EndsInDirectorySeparator(basePath))
                basePath += Path.DirectorySeparatorChar;
            var certFile = Path.GetFullPath(Path.Combine(basePath, $"{targetHost}.pem" ));
            if (!certFile.StartsWith(basePath, System.StringComparison.Ordinal))
                return null;
            if (File.Exists( certFile ))
                return X509Certificate.CreateFromCertFile(certFile);
            return null;
        }

        public X509Certificate SelectCertificate(object sender, System.String targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, System.String[] acceptableIssuers )
        {
            if (!certificates.ContainsKey(targetHost))
            {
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

/*
 * Loads a certificate from a PKCS#12 file whose path and password come from the
 * QlikClientCertificate configuration section, once per instance, in the constructor.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;

namespace QopsProxy.Services
{
    public class QlikClientCertificateContainer
    {
        public QlikClientCertificateContainer(IConfiguration configuration)
        {
            Certificate = X509CertificateLoader.LoadPkcs12FromFile(
                configuration["QlikClientCertificate:Path"],
                configuration["QlikClientCertificate:Password"]);
        }

        public X509Certificate2 Certificate { get; }
    }
}

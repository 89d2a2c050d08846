using log4net;
using DraraRel.WindowsAgent.Configurations;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DraraRel.WindowsAgent.Security
{
    /// <summary>
    /// Reads the Authenticode signing certificate of a file and accepts it only when its issuer
    /// name (for example "CN=Stand-in Code Signing CA") is one of the environment's
    /// CertificateIssuer entries. The file's content is vouched for by the PGP-signed SHA-256
    /// checked before this; here only the signer's issuer is checked. An unsigned or unreadable
    /// file fails the check.
    /// </summary>
    public class CertificateValidator : ICertificateValidator
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;

        public CertificateValidator(ILog logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        public bool Verify(string filePath)
        {
            try
            {
                var certificate = X509Certificate.CreateFromSignedFile(filePath);
                var issuers = _configuration.CertificateIssuer ?? Enumerable.Empty<string>();

                if (issuers.Contains(certificate.Issuer, StringComparer.OrdinalIgnoreCase))
                {
                    _logger.Info($"File '{filePath}' is signed by '{certificate.Subject}' issued by '{certificate.Issuer}'");
                    return true;
                }

                _logger.Error($"File '{filePath}' is signed by '{certificate.Subject}' issued by untrusted '{certificate.Issuer}'");
            }
            catch (Exception exception)
            {
                _logger.Error($"Can not read the signing certificate of '{filePath}': {exception.Message}");
            }

            return false;
        }
    }
}

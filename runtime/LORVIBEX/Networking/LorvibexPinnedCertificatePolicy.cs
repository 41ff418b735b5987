/*
 * Accepts a server certificate only when it matches at least one pinned value. A thumbprint is
 * compared ignoring case, while a Base64 public key or hex public key string is compared exactly.
 * Unless AllowUntrusted is set, any nonzero certificateProblem rejects the certificate before pins
 * are checked. With it set, platform validation errors are ignored and the pins alone decide.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace LORVIBEX.Networking
{
    public class LorvibexPinnedCertificatePolicy : ICertificatePolicy
    {
        LorvibexSslPinning pinningSettings;

        public LorvibexPinnedCertificatePolicy(LorvibexSslPinning pinningSettings)
        {
            this.pinningSettings = pinningSettings;
        }

        public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            if (!pinningSettings.AllowUntrusted && certificateProblem != 0)
            {
                return false;
            }

            X509Certificate2 cert = new X509Certificate2(certificate);
            var publicKeyHex = certificate.GetPublicKeyString();
            var publicKeyBase64 = Convert.ToBase64String(certificate.GetPublicKey());

            // Validate
            bool ok = false;
            // Null lists are skipped. If every list is null or empty, ok stays false and every
            // certificate is refused. That includes certificates that passed platform validation.
            if (pinningSettings.Thumbprint != null)
                foreach (var thumbprint in pinningSettings.Thumbprint)
                    ok |= string.Equals(thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase);

            if (pinningSettings.PublicKeysBase64 != null)
                foreach (var key in pinningSettings.PublicKeysBase64)
                    ok |= string.Equals(key, publicKeyBase64);

            if (pinningSettings.PublicKeysHex != null)
                foreach (var key in pinningSettings.PublicKeysHex)
                    ok |= string.Equals(key, publicKeyHex);

            if (!ok)
            {
                Platform.Instance.logger.Error("The server certif with thumprint " + cert.Thumbprint + " didn't match the pinned certificate");
                return false;
            }

            return true;
        }
    }
}

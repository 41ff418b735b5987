using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Text;
using System.Net;
using LORVIBEX.Settings;
using System.Linq;
using LORVIBEX;
using LORVIBEX.Networking;
using System.IO;
using LORVIBEXEditor.Settings;

namespace LORVIBEXEditor
{
    /// <summary>
    /// Caller-side request; Headers has no default and must be set before sending, since each
    /// header is iterated.
    /// </summary>
    public class RESTRequest
    {        
        public string Body = "";
        public string ContentType = "application/json";
        public string Method = "GET";
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> Headers;
    }
    public class RestAccess
    {
        /// <summary>
        /// Sends the given request to the current LORVIBEX backend (as determined by the deploy environment settings)
        /// </summary>
        /// <param name="reqSom">the request to send to the backend from the Standard Object Model</param>
        /// <returns>The response to the request from the Standard Object Model</returns>
        static public async Task<LORVIBEX.ServerObjects.RESTResponseMessage> SendToCurrentBackend(RESTRequest reqSom)
        {
            return await Send(reqSom, null, GetCurrentUrlProvider());
        }

        /// <summary>
        /// Sends the given request to the current LORVIBEX backend (as determined by the deploy environment settings)
        /// </summary>
        /// <param name="reqSom">the request to send to the backend from the Standard Object Model</param>
        /// <returns>The response to the request from the Standard Object Model</returns>
        static public async Task<LORVIBEX.ServerObjects.RESTResponseMessage> SendToCurrentBackend(RESTRequest reqSom, string relativeUri)
        {
            return await Send(reqSom, relativeUri, GetCurrentUrlProvider());
        }

        /// <summary>
        /// Picks the target from the deploy environment. Returns null for the cloud stack when the
        /// prerequisite check fails, which makes Send throw on the null provider.
        /// </summary>
        static private IUriProvider GetCurrentUrlProvider()
        {
            if (LORVIBEXSettings.userSettings.deployEnv.backendType == DeployEnvSettings.BACKEND_TYPE.SIMULATED)
            {
                throw new ArgumentException("No Backend defined in deployEnv");
            }

            if (LORVIBEXSettings.userSettings.deployEnv.backendType == DeployEnvSettings.BACKEND_TYPE.CUSTOM_URL)
            {
                return new BuiltinUriProvider(new string[] { LORVIBEXSettings.userSettings.deployEnv.CustomURI }, LORVIBEXSettings.userSettings.deployEnv.SslPinning);
            }

            if (LORVIBEXSettings.userSettings.deployEnv.IsCustomURL && AutoSettings.TryGetServiceUris(out var localUris, out _))
            {
                return new BuiltinUriProvider(localUris, LORVIBEXSettings.userSettings.deployEnv.SslPinning);
            }

            if (LORVIBEXSettings.userSettings.deployEnv.backendType == DeployEnvSettings.BACKEND_TYPE.AWS_FARGATE)
            {
                var stackId = LORVIBEXSettings.userSettings.serverSettings.selectedStack;
                // The stack id is cast to string to look up per-stack settings; a missing entry is
                // an error, but the found value itself is not used.
                if (LORVIBEXSettings.userSettings.serverSettings.stackSettings.TryGetValue((string)stackId, out _))
                {
                    if (AutoSettings.TryGetStackServiceUris(stackId, out var uri, out var pinning))
                    {
                        return new BuiltinUriProvider(uri, pinning);
                    }
                }
                else
                {
                    throw new ArgumentException("No Backend defined in server settings");
                }
            }

            return null;
        }

        /// <summary>
        /// Maps a socket scheme to its HTTP equivalent: "ws" becomes "http", "http" stays, and every
        /// other scheme, "wss" included, becomes "https". Host, port and path are kept.
        /// </summary>
        static private Uri ConvertToHttp(Uri uri)
        {
            var uriBuilder = new UriBuilder(uri);
            if (uri.Scheme == "ws" || uri.Scheme == "http")
            {
                uriBuilder.Scheme = "http";
            }
            else
            {
                uriBuilder.Scheme = "https";
            }
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Sends the given REST request
        /// </summary>
        /// <param name="reqSom">the request to send from the Standard Object Model</param>
        /// <returns>The response to the request from the Standard Object Model</returns>
        static public async Task<LORVIBEX.ServerObjects.RESTResponseMessage> Send(RESTRequest reqSom, LORVIBEX.IUriProvider uriProvider)
        {
            return await Send(reqSom, null, uriProvider);
        }

        /// <summary>
        /// Sends the given REST request
        /// </summary>
        /// <param name="reqSom">the request to send from the Standard Object Model</param>
        /// <returns>The response to the request from the Standard Object Model</returns>
        static public async Task<LORVIBEX.ServerObjects.RESTResponseMessage> Send(RESTRequest reqSom, string relativeUri, LORVIBEX.IUriProvider uriProvider)
        {
            // Only the connection info is used here; its pinning settings go on to the certificate
            // callback.
            var connectionInfo = await uriProvider.GetConnectionInfo();
            var uri = connectionInfo.Uri;
            if (uri != null)
            {
                uri = ConvertToHttp(uri);
                if (relativeUri != null)
                {
                    // Resolved with standard relative URI rules, so a leading "/" replaces the
                    // base path and a base without a trailing "/" loses its last segment.
                    uri = new Uri(uri, relativeUri);
                }
            }
            else
            {
                throw new ArgumentException("No service target host");
            }

            return await SendREST(reqSom, uri, connectionInfo.SslPinning);
        }

        /// <summary>
        /// Copies the caller's request into the message type; Headers is shared, not copied.
        /// </summary>
        static protected Task<LORVIBEX.ServerObjects.RESTResponseMessage> SendREST(RESTRequest req, Uri uri, LorvibexSslPinning sslPinning)
        {
            var restRequest = new LORVIBEX.ServerObjects.RESTRequestMessage();
            restRequest.Body = req.Body;
            restRequest.ContentType = req.ContentType;
            restRequest.Headers = req.Headers;
            restRequest.Method = req.Method;
            restRequest.Uri = uri;
            return SendREST(restRequest, sslPinning);
        }
        static protected async Task<LORVIBEX.ServerObjects.RESTResponseMessage> SendREST(LORVIBEX.ServerObjects.RESTRequestMessage reqSom, LorvibexSslPinning sslPinning)
        {
            var req = (HttpWebRequest)WebRequest.Create(reqSom.Uri);

            req.Method = reqSom.Method;

            // A header with several values is added once per value.
            foreach (var header in reqSom.Headers)
            {
                foreach (var val in header.Value)
                {
                    req.Headers.Add(header.Key, val);
                }
            }
            req.ContentType = reqSom.ContentType;
            // The callback is a local function that captures sslPinning, so each request checks
            // against its own pinning settings.
            req.ServerCertificateValidationCallback = PinCertificate;
            if ((reqSom.Body != null) && (reqSom.Body.Length > 0))
            {
                var postDataBytes = Encoding.UTF8.GetBytes(reqSom.Body);
                // ContentLength is the UTF-8 byte count, not the character count; "é" is 1
                // character but 2 bytes.
                req.ContentLength = postDataBytes.Length;
                using (var stream = await req.GetRequestStreamAsync())
                {
                    stream.Write(postDataBytes, 0, postDataBytes.Length);
                }
            }
            else
            {
                // An empty or null body is sent with an explicit zero length.
                req.ContentLength = 0;
            }

            LORVIBEX.ServerObjects.RESTResponseMessage result = new LORVIBEX.ServerObjects.RESTResponseMessage();
            result.Headers = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();

            // pinning logic
            bool PinCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,
                System.Security.Cryptography.X509Certificates.X509Chain chain,
                System.Net.Security.SslPolicyErrors sslPolicyErrors)
            {
                // if we don't want pinning return the normal policy check for cert validity
                if (sslPinning == null || !sslPinning.UsePinning)
                {
                    // Without pinning, the standard chain and name validation alone decides.
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                }

                // if we do want pinning, but do not allow invalid chains, the check for validity
                if (!sslPinning.AllowUntrusted && sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
                {
                    // With AllowUntrusted set, a chain error is tolerated only when the key or
                    // thumbprint matches below.
                    return false;
                }

                // Cast X509Certificate to X509Certificate2
                var cert2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
                string keyHex = cert.GetPublicKeyString();
                string keyB64 = Convert.ToBase64String(cert.GetPublicKey());

                // A match in any one of the three lists is enough; empty or null lists add no
                // matches.
                bool isCertValid = false;

                // Compare Public Key hash or certificate thumbprint
                if (sslPinning.Thumbprint != null)
                {
                    foreach (var expectedThumbprint in sslPinning.Thumbprint)
                    {
                        // Thumbprints are compared case-insensitively, while both key formats
                        // below must match exactly.
                        isCertValid |= string.Equals(expectedThumbprint, cert2.Thumbprint, StringComparison.OrdinalIgnoreCase);
                    }
                }

                if (sslPinning.PublicKeysBase64 != null)
                {
                    foreach (var expectedb64 in sslPinning.PublicKeysBase64)
                    {
                        isCertValid |= string.Equals(expectedb64, keyB64);
                    }
                }

                if (sslPinning.PublicKeysHex != null)
                {
                    foreach (var expectedHex in sslPinning.PublicKeysHex)
                    {
                        isCertValid |= string.Equals(expectedHex, keyHex);
                    }
                }

                if (!isCertValid)
                {
                    LORVIBEX.Platform.Instance.logger.Error($"Certificate {cert2.Thumbprint} is not valid and not pinned.");
                    return false;
                }

                return true;
            }

            HttpWebResponse resp;
            try
            {
                // Awaiting the response runs the handshake, and therefore the pinning callback.
                resp = (HttpWebResponse)await req.GetResponseAsync();
            }
            catch (WebException webException)
            {
                // WebException are also raised on 4XX, 5XX codes. Those codes are valid LORVIBEX responses.
                // Without a response (connection refused, timeout, certificate refused) the error itself is thrown.
                if (webException.Response == null)
                {
                    throw;
                }
                resp = (HttpWebResponse)webException.Response;
            }

            result.httpStatusCode = resp.StatusCode;
            using (var body = resp.GetResponseStream())
            {
                var reader = new StreamReader(body, Encoding.UTF8);
                result.Body = reader.ReadToEnd();
            }
            foreach (var key in resp.Headers.AllKeys)
            {
                var val = resp.Headers.Get(key);
                // Headers with several values arrive here as one comma-joined string in a
                // single-element list.
                result.Headers.Add(key, new System.Collections.Generic.List<string> { val });
            }
            // Key lookup is case-sensitive, so the content type is only picked up under this exact
            // casing.
            if (result.Headers.ContainsKey("Content-Type"))
            {
                result.ContentType = result.Headers["Content-Type"][0];
            }

            return result;
        }
    }
}

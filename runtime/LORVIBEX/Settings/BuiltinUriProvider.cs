using LORVIBEX.Networking;
using System;
using System.Threading.Tasks;

namespace LORVIBEX.Settings {
    /// <summary>
    /// Provides the URIs used for connecting.
    /// </summary>
    public class BuiltinUriProvider : IUriProvider
    {

        /// <summary>
        /// The URIs to choose from.
        /// </summary>
        private string[] uris;

        private LorvibexSslPinning sslPinning;

        public BuiltinUriProvider(string[] uris, LorvibexSslPinning sslPinning) {
            this.uris = uris;
            this.sslPinning = sslPinning;
        }


        /// <summary>
        /// Gets the server-connection information, i.e., a randomly chosen URI and the SSL pinning.
        /// </summary>
        /// <returns>Server-connection information</returns>
        public Task<ConnectionInfo> GetConnectionInfo() {
            // A new URI is picked on every call. The result can be null if the list is empty or
            // the chosen entry is malformed.
            var uri = UriSelectionUtils.GetRandomUri(uris);
            var connectionInfo = new ConnectionInfo {
                Uri = uri,
                SslPinning = sslPinning,
            };
            return Task.FromResult(connectionInfo);
        }
    }
}

/*
 * Holds the server URI and SSL pinning settings for a connection as two plain get/set properties.
 */
using LORVIBEX.ServerObjects;
using System;

namespace LORVIBEX
{
    public class ConnectionInfo
    {
        private Uri _uri;
        public Uri Uri { get => _uri; set => _uri = value; }

        private Networking.LorvibexSslPinning _sslPinning;
        public Networking.LorvibexSslPinning SslPinning { get => _sslPinning; set => _sslPinning = value; }
    }
}

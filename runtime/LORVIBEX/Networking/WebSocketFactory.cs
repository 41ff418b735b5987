/*
 * Creates a WebSocket for a URI with no special certificate policy.
 */
using System;

namespace LORVIBEX.Networking
{
    public static class WebSocketFactory
    {
        public static WebSocket CreateInstance(Uri uri)
        {
            return new WebSocket(uri);
        }
    }
}

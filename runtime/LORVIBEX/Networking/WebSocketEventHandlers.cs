/*
 * Declares the delegate types for the WebSocket open, message (raw bytes), error (text) and close
 * (close code) events.
 */
namespace LORVIBEX.Networking
{
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    public delegate void WebSocketErrorEventHandler(string errorMsg);

    public delegate void WebSocketMessageEventHandler(byte[] data);

    public delegate void WebSocketOpenEventHandler();
}

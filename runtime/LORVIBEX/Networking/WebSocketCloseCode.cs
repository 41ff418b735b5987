// Structure based off https://tools.ietf.org/html/rfc6455#section-7.4
namespace LORVIBEX.Networking
{
    /// <summary>
    /// Numeric values follow the WebSocket close codes, so they can be cast directly to and from
    /// the received integer.
    /// </summary>
    public enum WebSocketCloseCode
    {
        /// <summary>
        /// NotSet is 0, which is outside the 1000-range codes, so it never collides with a real
        /// code.
        /// </summary>
        NotSet, // Default value. A close code was not given/detected.
        Normal = 1000, // 1000 indicates a normal closure, meaning that the purpose for which the connection was established has been fulfilled.
        Away = 1001, // 1001 indicates that an endpoint is "going away", such as a server going down or a browser having navigated away from a page.
        ProtocolError = 1002, // 1002 - The endpoint is terminating the connection due to a protocol error.
        UnsupportedData = 1003, // 1003 - The endpoint is terminating the connection because it has received a type of data it cannot accept(e.g., an endpoint that understands only text data may send this if it receives a binary message).
        Undefined = 1004, // 1004 - Reserved. The specific meaning might be defined in the future.
        /// <summary>
        /// 1005, 1006 and 1015 are reserved for reporting locally and are not meant to be sent in a
        /// close frame.
        /// </summary>
        NoStatus = 1005, // 1005 - A close code was not provided when Close() was called.
        Abnormal = 1006, // 1006 is reserved and indicates that an error has occurred and the websocket closed before currentcode could be read.
        InvalidData = 1007, // 1007 - Endpoint is terminating the connection because a message was received that contained inconsistent data (e.g., non-UTF-8 data within a text message)
        PolicyViolation = 1008, // 1008 - Endpoint is terminating the connection because it received a message that violates its policy.
        TooBig = 1009, // 1009 - Endpoint is terminating the connection because a data frame was received that is too large.
        MandatoryExtension = 1010, // 1010 - The client is terminating the connection because it expected the server to negotiate one or more extension, but the server didn't.
        ServerError = 1011, // 1011 - Server is terminating the connection because it encountered an unexpected condition preventing it from fulfilling the request.
        /// <summary>
        /// 1012 to 1014 have no members here, so casting those received values gives unnamed enum
        /// values.
        /// </summary>
        TlsHandshakeFailure = 1015 // 1015 is reserved and indicates that the connection was closed due to a failure to perform a TLS handshake (e.g., the server certificate can't be verified).
    }
}

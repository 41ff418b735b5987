/*
 * Declares a byte-based WebSocket connection with async Connect, Close and Send, four events for
 * open, message, error and close, and a readable State.
 */
using System.Threading.Tasks;

namespace LORVIBEX.Networking
{
    public enum WebSocketState
    {
        Connecting,
        Open,
        Closing,
        Closed
    }

    public interface IWebSocket
    {
        event WebSocketOpenEventHandler OnOpen;
        event WebSocketMessageEventHandler OnMessage;
        event WebSocketErrorEventHandler OnError;
        event WebSocketCloseEventHandler OnClose;

        Task Connect();
        Task Close();
        Task Send(byte[] message);

        WebSocketState State { get; }
    }
}

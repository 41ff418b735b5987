// A stand-in for WebGLSocket, the bridge to the browser's WebSocket in a WebGL player. The browser
// host is not here, so this socket never connects: Connect reports an error and then an abnormal
// close through the IWebSocket events, as a socket that cannot open would.
using System;
using System.Threading.Tasks;

namespace LORVIBEX.Networking
{
    public class WebGLSocket : IWebSocket
    {
        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        private readonly Uri uri;

        public WebGLSocket(Uri uri)
        {
            this.uri = uri;
        }

        public WebSocketState State
        {
            get { return WebSocketState.Closed; }
        }

        public Task Connect()
        {
            OnError?.Invoke("WebGLSocket stand-in: no browser host to open " + uri);
            OnClose?.Invoke(WebSocketCloseCode.Abnormal);
            return Task.CompletedTask;
        }

        public Task Close()
        {
            return Task.CompletedTask;
        }

        public Task Send(byte[] message)
        {
            return Task.FromException(new InvalidOperationException("WebGLSocket stand-in: the socket is not open"));
        }
    }
}

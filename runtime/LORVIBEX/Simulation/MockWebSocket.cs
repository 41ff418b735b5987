using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORVIBEX.Networking;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.Simulation
{
    /// <summary>
    /// Offline IWebSocket that hands sent bytes to MockCloud and plays replies back to the client
    /// after short delays.
    /// </summary>
    public class MockWebSocket : IWebSocket
    {
        private ITimeService     timeService;
        private MockCloud mockCloud;
        private string            _Id;
        public string                 Id
        {
            get { return _Id;}
            private set { _Id = value; }
        }
        private WebSocketState     state = WebSocketState.Closed;

        public Queue<byte[]> serverToClient = new Queue<byte[]>();

        public MockWebSocket(ITimeService timeService, MockCloud mockCloud)
        {
            this.timeService   = timeService;
            this.mockCloud       = mockCloud;
            Id                 = Guid.NewGuid().ToString();
    }

        //
        // APIs required by IWebSocket
        //
        public WebSocketState           State
        {
            get { return state;         }
            private set { state = value; }
        }

        public event WebSocketOpenEventHandler      OnOpen;
        public event WebSocketMessageEventHandler   OnMessage;
        public event WebSocketErrorEventHandler     OnError;
        public event WebSocketCloseEventHandler     OnClose;

        public async Task Close()
        {
            mockCloud.Disconnect(this);

            // Passes through Closing before Closed so State follows the real order; nothing
            // observes the Closing value in between.
            State = WebSocketState.Closing;
            State = WebSocketState.Closed;
            // Raised without a null check, so Close throws if nothing subscribed to OnClose.
            OnClose(WebSocketCloseCode.Normal);
            await Task.Yield();
        }

        // Simulate the function of connection to backend server, any message sent from websocket client will be intercepted and
        // handled in MockCloud
        public async Task Connect()
        {
            State = WebSocketState.Connecting;
            // The 50 ms delay keeps Connect asynchronous; the socket only becomes Open when
            // MockCloud calls SendOpen.
            await timeService.Delay(50);
            mockCloud.Connect(this);
        }

        // Simulate the function of sending message to backend server, any message sent from websocket client will be intercepted and
        // handled in MockCloud
        public async Task Send(byte[] message)
        {
            if (State != WebSocketState.Open)
            {
                // Reports the error and drops the message, as the socket is not Open.
                SendError("Failed to send websocket message because the websocket is not properly initialized, Please make sure you re-create the LORVIBEXClient to initialize internal structures.");
                return;
            }
            mockCloud.ReceiveBytes(this, message);
            await Task.Yield();
        }

        //
        // APIs exported for MockCloud itself
        //
        public void SendOpen()
        {
            State = WebSocketState.Open;
            OnOpen();
        }

        /// <summary>
        /// Async void, so callers cannot await delivery, and exceptions from OnMessage handlers are
        /// not observed by the caller.
        /// </summary>
        public async void SendMessageToClient(byte[] data)
        {
            serverToClient.Enqueue(data);
            // Each call drains the shared queue, one message per 10 ms; the count is rechecked
            // after the delay because a concurrent call may already have delivered it.
            while (State == WebSocketState.Open && serverToClient.Count > 0)
            {
                await timeService.Delay(10);
                if (serverToClient.Count > 0)
                {
                    OnMessage?.Invoke(serverToClient.Dequeue()); 
                }
            }
        }

        public void SendError(string error)
        {
            OnError(error);
        }

        public void CloseUnexpectedly(WebSocketCloseCode closeCode)
        {
            State = WebSocketState.Closed;
            OnClose(closeCode);
        }
    }
}

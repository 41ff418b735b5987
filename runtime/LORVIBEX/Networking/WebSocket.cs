/*
 * Wraps a ClientWebSocket for one URI and reports activity through open, message, error and close
 * events. Connect builds a fresh socket and connects, temporarily installing a certificate policy
 * if one was given. It then raises OnOpen and stays in the receive loop until the socket leaves
 * the Open state. Any failure is reported through OnError and then OnClose with the abnormal code.
 * Sending allows one message in flight at a time: a lock-guarded flag marks the active sender,
 * later callers queue their bytes, and the active sender drains the queue one item at a time.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using App.Text;

namespace LORVIBEX.Networking
{
    public class WebSocket : IWebSocket
    {
        public event WebSocketOpenEventHandler OnOpen;

        public event WebSocketMessageEventHandler OnMessage;

        public event WebSocketErrorEventHandler OnError;

        public event WebSocketCloseEventHandler OnClose;

        /// <summary>
        /// Initialized here so State can be read before Connect. Connect replaces it, because a
        /// ClientWebSocket can be connected only once.
        /// </summary>
        private ClientWebSocket m_Socket = new ClientWebSocket();
        private readonly Uri m_Uri;

        private readonly object m_BufferLock = new object();
        /// <summary>
        /// True while one call owns the socket for sending. It is read and written only under
        /// m_BufferLock.
        /// </summary>
        private bool m_IsSending = false;
        /// <summary>
        /// Messages waiting behind the active send, taken first-in first-out from index 0.
        /// </summary>
        private List<ArraySegment<byte>> m_SendBuffer = new List<ArraySegment<byte>>();
        private List<ArraySegment<byte>> m_ReceiveBuffer = new List<ArraySegment<byte>>();

        private System.Net.ICertificatePolicy m_policy;

        /// <summary>
        /// Throws ArgumentException for a null URI or for a scheme that is neither of the two
        /// accepted values.
        /// </summary>
        public WebSocket(Uri uri, System.Net.ICertificatePolicy specialCertificatePolicy = null)
        {
            m_Uri = uri;
            m_policy = specialCertificatePolicy;
            if (m_Uri == null)
            {
                throw new ArgumentException(StringTable.GetString311());
            }
			
            string uriScheme = m_Uri.Scheme;
			
            if (!uriScheme.Equals(StringTable.GetString283()) && !uriScheme.Equals(StringTable.GetString284()))
            {
                throw new ArgumentException(StringTable.GetString312() + uriScheme);   
            }
        }
		
        public async Task Connect()
        {
			try
            {
                m_Socket = new ClientWebSocket();
                // ServicePointManager.CertificatePolicy is process-wide. It is restored in the
                // finally block so the special policy applies only during this connect, whether or
                // not the connect succeeds.
                var previousPolicy = System.Net.ServicePointManager.CertificatePolicy;
                if(m_policy != null){
                    System.Net.ServicePointManager.CertificatePolicy = m_policy;
                }

                try
                {
                    await m_Socket.ConnectAsync(m_Uri, CancellationToken.None);
                }
                finally
                {
                    System.Net.ServicePointManager.CertificatePolicy = previousPolicy;
                }
                
                if (OnOpen != null)
                {
                    OnOpen();
                }

                // The returned task does not complete until the receive loop ends. Exceptions
                // thrown while receiving are also routed to OnError and OnClose.
                await Receive();
            }
            catch (Exception ex)
            {
                if (OnError != null)
                {
                    OnError(ex.ToString() + StringTable.GetString369() + m_Uri);
                }

                if (OnClose != null)
                {
                    OnClose(WebSocketCloseCode.Abnormal);
                }
            }
        }

        /// <summary>
        /// Collapses the platform states into four: None and Aborted count as Closed, and
        /// CloseReceived and CloseSent both count as Closing.
        /// </summary>
        public WebSocketState State
        {
            get
            {
                switch (m_Socket.State)
                {
                    case System.Net.WebSockets.WebSocketState.None:
                        return WebSocketState.Closed;
                    case System.Net.WebSockets.WebSocketState.Open:
                        return WebSocketState.Open;
                    case System.Net.WebSockets.WebSocketState.Aborted:
                        return WebSocketState.Closed;
                    case System.Net.WebSockets.WebSocketState.Connecting:
                        return WebSocketState.Connecting;
                    case System.Net.WebSockets.WebSocketState.Closed:
                        return WebSocketState.Closed;
                    case System.Net.WebSockets.WebSocketState.CloseReceived:
                        return WebSocketState.Closing;
                    case System.Net.WebSockets.WebSocketState.CloseSent:
                        return WebSocketState.Closing;
                    default:
                        return WebSocketState.Closed;
                }
            }
        }

        /// <summary>
        /// Wraps the whole array as one binary message. An empty array is ignored after the yield.
        /// </summary>
        public Task Send(byte[] bytes)
        {
            return Send(m_SendBuffer, WebSocketMessageType.Binary, new ArraySegment<byte>(bytes));
        }

        public async Task Receive()
        {
            // One 8192-byte buffer is reused. A larger message is appended to the memory stream
            // one chunk at a time until EndOfMessage; a 20000-byte message arrives as reads of up
            // to 8192, 8192 and 3616 bytes.
            ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[8192]);

            while (State == WebSocketState.Open)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await m_Socket.ReceiveAsync(buffer, CancellationToken.None);
                        ms.Write(buffer.Array, buffer.Offset, result.Count);
                    } while (!result.EndOfMessage);

                    ms.Seek(0, System.IO.SeekOrigin.Begin);

                    // Text and binary frames are both passed to OnMessage as raw bytes, so text is
                    // not decoded here.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        if (OnMessage != null)
                        {
                            OnMessage(ms.ToArray());
                        }
                    }
                    else if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        if (OnMessage != null)
                        {
                            OnMessage(ms.ToArray());
                        }
                    }
                    else if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The socket is in CloseReceived, so Close completes the handshake before
                        // OnClose reports the peer's status code. The break then exits the outer
                        // while loop.
                        await Close();

                        if (OnClose != null)
                        {
                            OnClose(WebSocketHelpers.ParseCloseCodeEnum((int)result.CloseStatus));                                
                        }
                        break;
                    }
                }
            }
        }
		
        /// <summary>
        /// Does nothing unless the socket is open or the server has started the close. Messages
        /// still queued are logged with their count and dropped, not sent.
        /// </summary>
        public async Task Close()
        {
            // The raw CloseReceived check is needed because the mapped Closing state also covers
            // CloseSent, where a second close must not be sent.
            if (State == WebSocketState.Open || m_Socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
            {
				if(m_ReceiveBuffer.Count > 0){
					Platform.Instance.logger.Warning(string.Format(StringTable.GetString367(), m_ReceiveBuffer.Count));
					m_ReceiveBuffer.Clear();
				}
				if(m_SendBuffer.Count > 0){
					Platform.Instance.logger.Warning(string.Format(StringTable.GetString368(), m_SendBuffer.Count));
					m_SendBuffer.Clear();
				}
                await m_Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            }
        }

        /// <summary>
        /// Asynchronously sends data using websocket.
        /// </summary>
        private async Task Send(List<ArraySegment<byte>> buffer, WebSocketMessageType messageType, ArraySegment<byte> bytes)
        {
            // Task.Yield makes the caller's Send return before any locking or sending happens.
            await Task.Yield();
            if (bytes.Count > 0)
            {
                bool isSending;
                // Test-and-set under the lock, so only one concurrent caller sees the flag clear
                // and becomes the sender.
                lock (m_BufferLock)
                {
                    isSending = m_IsSending;
                    if (!m_IsSending)
                    {
                        m_IsSending = true;
                    }
                }
                if (isSending)
                {
					lock (m_BufferLock)
                	{
                    	buffer.Add(bytes);                    
                    	isSending = m_IsSending;
					}
					// The sender may have finished and drained before the message was queued.
					if (!isSending)
						await Send(buffer, messageType);
                }
                else
                {
					// If the monitor on the socket is not acquired within 1000 ms, this message is
					// not sent, and the socket is closed with InternalServerError status.
					if(!Monitor.TryEnter(m_Socket, 1000)){
						Platform.Instance.logger.Log(StringTable.GetString370());
						await m_Socket.CloseAsync(WebSocketCloseStatus.InternalServerError, string.Empty, CancellationToken.None);
					}
					else
					{
						try{
							if (State == WebSocketState.Open)
							{
								// Wait blocks instead of awaiting so the monitor is released on
								// the thread that entered it, as Monitor.Exit requires.
								m_Socket.SendAsync(bytes, messageType, true, CancellationToken.None).Wait();								
							}
							else
							{
								throw new Exception(string.Format(StringTable.GetString371(), State));
							}
						}
						catch(Exception ex)
						{
							// After logging, the exception propagates to the caller once the
							// finally block has cleared the flag and released the monitor. The
							// drain below is skipped on this path.
							Platform.Instance.logger.Warning(StringTable.GetString372() + ex.GetType().Name + StringTable.GetString60() + ex.Message);
							throw;
						}
						finally{
							lock (m_BufferLock)
							{
								// The flag is cleared before draining so the recursive Send below
								// can claim the sender role.
								m_IsSending = false;
							}
							Monitor.Exit(m_Socket);
						}
						
                        // Drains the next queued message through the same path, so the queue
                        // empties one item per recursion.
                        await Send(buffer, messageType);
					}
                }
            }
        }

        /// <summary>
        /// Sends the queued up data.
        /// </summary>
        /// <param name="buffer">Buffer.</param>
        /// <param name="messageType">Message type.</param>
        private async Task Send(List<ArraySegment<byte>> buffer, WebSocketMessageType messageType)
        {
            // A default segment has Count 0, so an empty queue ends the drain without sending.
            ArraySegment<byte> bytes = new ArraySegment<byte>();
            lock (m_BufferLock)
            {
                if (buffer.Count > 0)
                {
                    bytes = buffer[0];
                    buffer.RemoveAt(0);
                }
            }

            if (bytes.Count > 0)
            {
                await Send(buffer, messageType, bytes);
            }
        }
    }
}

/*
 * Wraps one ClientWebSocket at a time. ConnectServer blocks until the socket is open and then
 * starts a background receive loop on that socket. The loop joins fragments into whole UTF-8 text
 * messages and raises OnWebSocketMessage for each one on its own thread, so a slow handler delays
 * all later messages. Sends and the close request share one semaphore, so only one outgoing
 * operation runs on the socket at a time. When the loop ends it aborts the socket and raises
 * OnWebSocketOverride, if the close carried that description, before OnWebSocketClose. A later
 * ConnectServer replaces the stored socket, while any earlier loop keeps running on its own
 * socket.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SignalManager
{
    /// <summary>
    /// WebSocket connection to the signaling server: messages are raised in arrival order on the
    /// receive thread, and sends from any thread are serialized.
    /// </summary>
    public class SignalConnectManager
    {
        public event Action<string> OnWebSocketMessage;
        public event Action<string> OnWebSocketConnected;
        public event Action OnWebSocketClose;
        public event Action<string> OnWebSocketError;
        /// <summary>
        /// Raised only when the server's close frame has the description "override", and always
        /// just before OnWebSocketClose.
        /// </summary>
        public event Action OnWebSocketOverride;

        /// <summary>
        /// Only assigned after a successful connect. Each method copies it into a local first, so a
        /// reconnect that swaps it mid-call cannot change which socket that call uses.
        /// </summary>
        private ClientWebSocket webSocket;
        /// <summary>
        /// Not cleared by Disconnect or by a lost connection, so it keeps the last id that
        /// connected.
        /// </summary>
        private string connectedID;
        /// <summary>
        /// ClientWebSocket supports only one outstanding send at a time, so SendTextMessage and
        /// Disconnect take this semaphore before touching the socket.
        /// </summary>
        private SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Opens serverUrl?userId=ID and returns once the connection is open (OnWebSocketConnected)
        /// or has failed (OnWebSocketError); messages are then received in the background.
        /// </summary>
        public void ConnectServer(string serverUrl, string userId)
        {
            ClientWebSocket ws = new ClientWebSocket();
            try
            {
                ws.ConnectAsync(new Uri(serverUrl + "?userId=" + Uri.EscapeDataString(userId)), CancellationToken.None).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("SignalConnectManager: connect failed: " + e.GetBaseException().Message);
                OnWebSocketError?.Invoke(e.GetBaseException().Message);
                return;
            }
            // The fields are set before OnWebSocketConnected is raised, so a handler can already
            // send. A failed attempt returns before this and leaves any earlier socket in place.
            webSocket = ws;
            connectedID = userId;
            OnWebSocketConnected?.Invoke(userId);
            Task.Run(() => receiveLoop(ws));
        }

        public void Disconnect()
        {
            ClientWebSocket ws = webSocket;
            // Does nothing unless the socket is Open, so a second call, or a call after the
            // connection was lost, is ignored.
            if (ws == null || ws.State != WebSocketState.Open)
            {
                return;
            }
            sendLock.Wait();
            try
            {
                // CloseOutputAsync only sends our close frame. The receive loop keeps running
                // until the server's close arrives or the connection fails, and OnWebSocketClose
                // is raised from there.
                ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "disconnect", CancellationToken.None).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("SignalConnectManager: close failed: " + e.GetBaseException().Message);
            }
            finally
            {
                sendLock.Release();
            }
        }

        public bool ServerConnected()
        {
            ClientWebSocket ws = webSocket;
            return ws != null && ws.State == WebSocketState.Open;
        }

        public string GetConnectedID()
        {
            return connectedID;
        }

        public void SendTextMessage(string message)
        {
            ClientWebSocket ws = webSocket;
            // With no socket yet, the message is dropped without any notice. A socket that is no
            // longer open makes SendAsync throw, and that error is only logged.
            if (ws == null)
            {
                return;
            }
            sendLock.Wait();
            try
            {
                ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("SignalConnectManager: send failed: " + e.GetBaseException().Message);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task receiveLoop(ClientWebSocket ws)
        {
            // Frames are read into the buffer in pieces of at most 65536 bytes and collected in
            // text until EndOfMessage. A 100000-byte message takes at least two reads, for example
            // 65536 bytes and then 34464.
            byte[] buffer = new byte[65536];
            MemoryStream text = new MemoryStream();
            bool overridden = false;
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        overridden = ws.CloseStatusDescription == "override";
                        break;
                    }
                    text.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // Decoding only after the whole message has arrived keeps a UTF-8
                        // character that is split across two reads intact.
                        string message = Encoding.UTF8.GetString(text.ToArray());
                        text.SetLength(0);
                        // The handler runs on this loop. If it throws, the exception lands in the
                        // catch below and ends the connection.
                        OnWebSocketMessage?.Invoke(message);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("SignalConnectManager: connection lost: " + e.Message);
            }
            // Abort moves the socket to Aborted, so ServerConnected reports false from here on if
            // this is still the stored socket.
            ws.Abort();
            if (overridden)
            {
                OnWebSocketOverride?.Invoke();
            }
            OnWebSocketClose?.Invoke();
        }
    }
}

/*
 * Stand-in for the signaling and media server that the client library talks to. It is not the
 * real server: it keeps connected users in memory, routes JSON messages between them, answers the
 * __SYSTEM__ requests the client sends, and relays the engine stand-in's media frames in group calls.
 * Start: dotnet run --project stubs/SignalServer -- 127.0.0.1:8089
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LitJson;

namespace SignalServer
{
    public class Server
    {
        class Client
        {
            public string userId;
            public WebSocket webSocket;
            public HttpListenerContext context;
            public bool isInCall;
            public SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

            public void Send(string message)
            {
                sendLock.Wait();
                try
                {
                    webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
                catch (Exception e)
                {
                    Console.WriteLine("SignalServer: send to " + userId + " failed: " + e.GetBaseException().Message);
                }
                finally
                {
                    sendLock.Release();
                }
            }

            public void Close(string reason)
            {
                sendLock.Wait();
                try
                {
                    webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None).Wait();
                }
                catch (Exception)
                {
                }
                finally
                {
                    sendLock.Release();
                }
            }
        }

        private HttpListener listener;
        private object sync = new object();
        private Dictionary<string, Client> clients = new Dictionary<string, Client>();

        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1:8089";
            Server server = new Server();
            server.Start(address);
            Console.WriteLine("SignalServer: listening on ws://" + address + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string address)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://" + address + "/");
            listener.Start();
            Task.Run(acceptLoop);
        }

        /// <summary>
        /// Goes away as a crashed server would: every connection is dropped without a close message.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            List<Client> all;
            lock (sync)
            {
                all = clients.Values.ToList();
                clients.Clear();
            }
            foreach (Client client in all)
            {
                client.webSocket.Abort();
                client.context.Response.Abort();
            }
        }

        private async Task acceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string userId = context.Request.QueryString["userId"];
                if (!context.Request.IsWebSocketRequest || string.IsNullOrEmpty(userId))
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                _ = Task.Run(() => serveClient(context, userId));
            }
        }

        private async Task serveClient(HttpListenerContext context, string userId)
        {
            HttpListenerWebSocketContext wsContext = await context.AcceptWebSocketAsync(null);
            Client client = new Client { userId = userId, webSocket = wsContext.WebSocket, context = context };
            Client older;
            List<Client> others;
            lock (sync)
            {
                clients.TryGetValue(userId, out older);
                clients[userId] = client;
                others = clients.Values.Where(c => c != client).ToList();
            }
            if (older != null)
            {
                older.Close("override");
            }
            else
            {
                foreach (Client other in others)
                {
                    other.Send(presenceEvent("__Event_User_Online", userId));
                }
            }
            Console.WriteLine("SignalServer: " + userId + " connected");

            byte[] buffer = new byte[65536];
            System.IO.MemoryStream text = new System.IO.MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await client.webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        client.Close("bye");
                        break;
                    }
                    text.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        string message = Encoding.UTF8.GetString(text.ToArray());
                        text.SetLength(0);
                        handleMessage(client, message);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("SignalServer: " + userId + " dropped: " + e.Message);
            }
            disconnect(client);
        }

        private void disconnect(Client client)
        {
            List<Client> others;
            lock (sync)
            {
                Client current;
                if (!clients.TryGetValue(client.userId, out current) || current != client)
                {
                    return;
                }
                clients.Remove(client.userId);
                others = clients.Values.ToList();
            }
            Console.WriteLine("SignalServer: " + client.userId + " disconnected");
            foreach (Client other in others)
            {
                other.Send(presenceEvent("__Event_User_Offline", client.userId));
            }
        }

        private void handleMessage(Client client, string message)
        {
            JsonData msg = JsonMapper.ToObject(message);
            JsonData headers = msg["Headers"];
            string destination = headers["Destination"].ToString();
            string messageId = headers.ContainsKey("MessageId") ? headers["MessageId"].ToString() : "";
            if (destination == "__SYSTEM__")
            {
                handleSystem(client, headers["Type"].ToString(), msg);
            }
            else
            {
                deliver(client, destination, msg);
            }
            if (headers.ContainsKey("EnableAck") && (bool)headers["EnableAck"])
            {
                JsonData ack = newMessage("__Acknowledge");
                ack["Headers"]["ReplyTo"] = messageId;
                client.Send(ack.ToJson());
            }
        }

        private void deliver(Client sender, string destination, JsonData msg)
        {
            JsonData headers = msg["Headers"];
            bool selectNotInCall = headers.ContainsKey("DestinationSelector")
                && headers["DestinationSelector"].ToString() == "destination.isInCall() == false";
            headers["Source"] = sender.userId;
            string text = msg.ToJson();

            JsonData blocked = newArray();
            JsonData offline = newArray();
            JsonData sentTo = newArray();
            foreach (string target in targets(sender, destination))
            {
                Client client;
                lock (sync)
                {
                    clients.TryGetValue(target, out client);
                }
                if (client == null)
                {
                    offline.Add(target);
                }
                else if (selectNotInCall && client.isInCall)
                {
                    blocked.Add(target);
                }
                else
                {
                    client.Send(text);
                    sentTo.Add(target);
                }
            }
            if (headers.ContainsKey("EnableStatusReport") && (bool)headers["EnableStatusReport"])
            {
                JsonData report = newMessage("__Status_Report");
                report["Headers"]["ReplyTo"] = headers["MessageId"].ToString();
                report["Properties"]["Blocked"] = blocked;
                report["Properties"]["Offline"] = offline;
                report["Properties"]["SentTo"] = sentTo;
                sender.Send(report.ToJson());
            }
        }

        private List<string> targets(Client sender, string destination)
        {
            return destination.Split(',').Where(s => s.Length > 0).ToList();
        }

        private void handleSystem(Client client, string type, JsonData msg)
        {
            switch (type)
            {
                case "__User_Update":
                    client.isInCall = (bool)msg["Properties"]["isInCall"];
                    break;
                default:
                    break;
            }
        }

        private static JsonData newMessage(string type)
        {
            JsonData msg = new JsonData();
            msg["Headers"] = new JsonData();
            msg["Headers"]["Type"] = type;
            msg["Headers"]["Source"] = "__SYSTEM__";
            msg["Properties"] = new JsonData();
            msg["Properties"].SetJsonType(JsonType.Object);
            return msg;
        }

        private static JsonData newArray()
        {
            JsonData array = new JsonData();
            array.SetJsonType(JsonType.Array);
            return array;
        }

        private static string presenceEvent(string type, string userId)
        {
            JsonData msg = newMessage(type);
            msg["Properties"]["UserId"] = userId;
            msg["Properties"]["Metadata"] = null;
            return msg.ToJson();
        }
    }
}

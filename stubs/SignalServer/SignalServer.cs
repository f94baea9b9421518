/*
 * Stand-in for the signaling and media server that the client library talks to. It is not the
 * real server: it keeps connected users in memory, routes JSON messages between them, answers the
 * __SYSTEM__ requests the client sends, and relays the engine stand-in's media frames in group calls.
 * Start: dotnet run --project stubs/SignalServer -- 127.0.0.1:8089
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
            public string room;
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

        class Room
        {
            public string creator;
            public List<string> members = new List<string>();
        }

        /// <summary>
        /// One media link of a group call: the user's own (ConnectTo == user) or one that receives
        /// the media of ConnectTo.
        /// </summary>
        class Link
        {
            public string room, user, connectTo;
            public TcpListener listener;
            public TcpClient tcp;

            public void Close()
            {
                listener.Stop();
                tcp?.Close();
            }
        }

        private HttpListener listener;
        private object sync = new object();
        private Dictionary<string, Client> clients = new Dictionary<string, Client>();
        private Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        private List<Link> links = new List<Link>();
        private int roomCount;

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
            try
            {
                listener.Stop();
            }
            catch (ObjectDisposedException)
            {
                // a connection that was closing at the same moment
            }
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
            List<Link> allLinks;
            lock (sync)
            {
                allLinks = links.ToList();
                links.Clear();
            }
            foreach (Link link in allLinks)
            {
                link.Close();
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
            MemoryStream text = new MemoryStream();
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
            leaveRoom(client);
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
            if (destination.StartsWith("group:"))
            {
                lock (sync)
                {
                    Room room;
                    if (!rooms.TryGetValue(destination.Substring("group:".Length), out room))
                    {
                        return new List<string>();
                    }
                    return room.members.Where(m => m != sender.userId).ToList();
                }
            }
            return destination.Split(',').Where(s => s.Length > 0).ToList();
        }

        private void handleSystem(Client client, string type, JsonData msg)
        {
            switch (type)
            {
                case "__User_Update":
                    client.isInCall = (bool)msg["Properties"]["isInCall"];
                    break;
                case "__GroupCall_Create":
                    JsonData created = newMessage("__GroupCall_Create");
                    lock (sync)
                    {
                        string id = "room" + (++roomCount);
                        rooms[id] = new Room { creator = client.userId };
                        created["Properties"]["GroupId"] = id;
                    }
                    created["Properties"]["Status"] = "OK";
                    client.Send(created.ToJson());
                    break;
                case "__GroupCall_Join":
                    joinRoom(client, msg["Properties"]["__GroupId"].ToString());
                    break;
                case "__GroupCall_Leave":
                    leaveRoom(client);
                    break;
                case "__GroupCall_Connect":
                    connectMedia(client, msg["Properties"]["__GroupId"].ToString(), msg["Properties"]["ConnectTo"].ToString());
                    break;
                default:
                    break;
            }
        }

        private void joinRoom(Client client, string groupId)
        {
            JsonData reply = newMessage("__GroupCall_Join");
            reply["Properties"]["GroupId"] = groupId;
            reply["Body"] = new JsonData();
            reply["Body"]["participants"] = newArray();
            List<Client> others = new List<Client>();
            lock (sync)
            {
                Room room;
                if (rooms.TryGetValue(groupId, out room))
                {
                    if (!room.members.Contains(client.userId))
                    {
                        room.members.Add(client.userId);
                    }
                    client.room = groupId;
                    foreach (string member in room.members)
                    {
                        reply["Body"]["participants"].Add(member);
                        Client other;
                        if (member != client.userId && clients.TryGetValue(member, out other))
                        {
                            others.Add(other);
                        }
                    }
                    reply["Properties"]["Status"] = "OK";
                    reply["Body"]["creator"] = room.creator;
                }
                else
                {
                    reply["Properties"]["Status"] = "NOT_FOUND";
                    reply["Body"]["creator"] = "";
                }
            }
            client.Send(reply.ToJson());
            foreach (Client other in others)
            {
                JsonData joined = newMessage("__Event_GroupCall_Participant_Join");
                joined["Properties"]["UserId"] = client.userId;
                other.Send(joined.ToJson());
            }
        }

        private void leaveRoom(Client client)
        {
            List<Client> others = new List<Client>();
            List<Link> closed;
            lock (sync)
            {
                Room room;
                if (client.room == null || !rooms.TryGetValue(client.room, out room))
                {
                    return;
                }
                room.members.Remove(client.userId);
                foreach (string member in room.members)
                {
                    Client other;
                    if (clients.TryGetValue(member, out other))
                    {
                        others.Add(other);
                    }
                }
                if (room.members.Count == 0)
                {
                    rooms.Remove(client.room);
                }
                closed = links.Where(l => l.room == client.room && l.user == client.userId).ToList();
                links.RemoveAll(l => closed.Contains(l));
                client.room = null;
            }
            foreach (Link link in closed)
            {
                link.Close();
            }
            foreach (Client other in others)
            {
                JsonData left = newMessage("__Event_GroupCall_Participant_Left");
                left["Properties"]["UserId"] = client.userId;
                other.Send(left.ToJson());
            }
        }

        /// <summary>
        /// The media side of __GroupCall_Connect: a new TCP link in the engine stand-in's form, its
        /// answer and its candidate.
        /// </summary>
        private void connectMedia(Client client, string groupId, string connectTo)
        {
            Link link = new Link { room = groupId, user = client.userId, connectTo = connectTo };
            link.listener = new TcpListener(IPAddress.Loopback, 0);
            link.listener.Start();
            lock (sync)
            {
                links.Add(link);
            }
            Task.Run(() => relay(link));
            int port = ((IPEndPoint)link.listener.LocalEndpoint).Port;

            JsonData answer = newMessage("__GroupCall_Connect");
            answer["Properties"]["Status"] = "OK";
            answer["Properties"]["GroupId"] = groupId;
            answer["Properties"]["ConnectTo"] = connectTo;
            answer["Properties"]["SdpAnswer"] = "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n";
            client.Send(answer.ToJson());

            JsonData candidate = newMessage("__Event_GroupCall_Ice_Candidate");
            candidate["Properties"]["ConnectTo"] = connectTo;
            candidate["Properties"]["candidate"] = new JsonData();
            candidate["Properties"]["candidate"]["sdpMid"] = "0";
            candidate["Properties"]["candidate"]["sdpMLineIndex"] = 0;
            candidate["Properties"]["candidate"]["candidate"] = "candidate:1 1 tcp 2122260223 127.0.0.1 " + port + " typ host";
            client.Send(candidate.ToJson());
        }

        /// <summary>
        /// Frames from a user's own link are copied to every other member's link for that user.
        /// </summary>
        private async Task relay(Link link)
        {
            try
            {
                link.tcp = await link.listener.AcceptTcpClientAsync();
                link.listener.Stop();
                Stream stream = link.tcp.GetStream();
                byte[] head = new byte[5];
                while (true)
                {
                    await stream.ReadExactlyAsync(head, 0, 5);
                    byte[] payload = new byte[head[1] << 24 | head[2] << 16 | head[3] << 8 | head[4]];
                    await stream.ReadExactlyAsync(payload, 0, payload.Length);
                    if (link.connectTo != link.user)
                    {
                        continue;
                    }
                    List<Link> receivers;
                    lock (sync)
                    {
                        receivers = links.Where(l => l.room == link.room && l.connectTo == link.user && l.user != link.user && l.tcp != null).ToList();
                    }
                    foreach (Link receiver in receivers)
                    {
                        try
                        {
                            lock (receiver)
                            {
                                Stream output = receiver.tcp.GetStream();
                                output.Write(head, 0, 5);
                                output.Write(payload, 0, payload.Length);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (sync)
            {
                links.Remove(link);
            }
            link.Close();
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

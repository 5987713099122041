/*
 * Runs one client session on a background thread: the Receive loop connects, confirms the protocol
 * hash, waits for the server's protocol reply, sends the login, then forwards every decoded node
 * to the IConnection host. Encoding and decoding go through the static MainNode tree. Send frames
 * each node with a length prefix. Close, reached on request, at end of stream, on a refused
 * connect or on a write failure, drops the socket so StartConnection can run again.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using KNode;
using KnuddelsGameServerConnection.Network;

namespace KnuddelsGameServerConnection
{
    public class GSConnection
    {
        public int Port { get; private set; }           //Server und Ziel Port
        public bool ContinueReceive { get; set; }
        public bool ProtocolIsChecked { get; private set; }
        public bool IsLoggedIn { get; private set; }
        /// <summary>
        /// Static, so a CHANGE_PROTOCOL update from one connection changes the encoding for every
        /// instance and for Paket.
        /// </summary>
        public static Node MainNode = (Node)Protocol.StandardTree;
        public string GameId { get; private set; }

        private readonly IConnection _ICon;
        private Thread _ConnectionThread;
        private NetworkStream _NStream;
        private TcpClient _TcpClient;
        private readonly string _OneTimePassword;

        public GSConnection(IConnection pIConnection, int pServerPort, string pOneTimePassword, string pGameId)
        {
            _ICon = pIConnection;
            _OneTimePassword = pOneTimePassword;
            Port = pServerPort;
            GameId = pGameId;
        }

        public void StartConnection()
        {
            // Only one receive thread per instance; Close clears this field, which allows a later
            // restart.
            if (_ConnectionThread != null)
                return;

            _ConnectionThread = new Thread(Receive)
            {
                Name = "THREAD_RECEIVE",
                Priority = ThreadPriority.Normal
            };
            _ConnectionThread.Start();
        }

        private bool ConnectIfNot()
        {
            if (_TcpClient != null)
                return true;

            // The setting GSCONNECTION_HOST (environment variable) names another host.
            _TcpClient = new TcpClient(Environment.GetEnvironmentVariable("GSCONNECTION_HOST") ?? "knuddels.net", Port);
            _NStream = _TcpClient.GetStream();

            // Set before the first Send, which refuses to write while this is false; if that Send
            // fails it calls Close, which clears the flag, so the return value tells whether the
            // handshake went out.
            ContinueReceive = true;
            Send(Paket.ConfirmProtocolHash(long.Parse(MainNode.Hash)));
            return ContinueReceive;
        }

        public void Close()
        {
            // LeaveRoom must be sent before ContinueReceive is cleared, since Send drops anything
            // after that. Both flags are cleared first, so a failed Send's own Close sends nothing
            // and a restart confirms the protocol and logs in anew.
            ProtocolIsChecked = false;
            if (IsLoggedIn)
            {
                IsLoggedIn = false;
                Send(Paket.LeaveRoom(GameId));
            }

            ContinueReceive = false;

            if (_NStream != null)
                _NStream.Close();
            _NStream = null;

            if (_TcpClient != null)
                _TcpClient.Close();
            _TcpClient = null;

            _ConnectionThread = null;
        }

        private void Receive()
        {
            try
            {
                if (!ConnectIfNot())
                    return;
            }
            catch (SocketException)
            {
                // The server refused or can't be reached; Close clears the thread field, so a
                // later StartConnection tries again.
                Close();
                return;
            }

            // After Close on request this thread is no longer the connection's own, so it
            // neither reads from nor closes a socket that a restart opened meanwhile.
            while (ContinueReceive && _ConnectionThread == Thread.CurrentThread)
            {
                Node node;
                try
                {
                    node = MainNode.Read(FromServer.ReadNodePaket(_NStream));
                }
                catch (Exception ex) when (ex is IOException || !ContinueReceive)
                {
                    // Thrown when the server closes the stream, or when Close on request drops,
                    // disposes or clears the stream during a read; the loop ends, and Close runs
                    // below unless it ran on request.
                    break;
                }
              
                Debug.WriteLine("[{0}] Receive: " + node.Name, Port);
                // Until the protocol reply arrives, other nodes are skipped and never reach the
                // host; the reply itself is still forwarded after the login is sent.
                if (!ProtocolIsChecked)
                {
                    if (!node.Name.Equals("CHANGE_PROTOCOL") && !node.Name.Equals("PROTOCOL_CONFIRMED"))
                        continue;
                    
                    if (node.Name.Equals("CHANGE_PROTOCOL"))
                        MainNode.UpdateTree(node.Get<string>("PROTOCOL_DATA"));
                    
                    ProtocolIsChecked = true;
                    Send(Paket.Login(_ICon.GetNickname(), _OneTimePassword));
                }

                if (!IsLoggedIn && node.Name.Equals("LOGGIN_PROCESSED"))
                {
                    // Looks up the number the current tree assigns to LOGGED_IN and compares it
                    // with the received byte.
                    int loggedInResult = MainNode.GetValue("LOGGIN_RESULT", "LOGGED_IN");
                    if (node.Get<byte>("LOGGIN_RESULT") == loggedInResult)
                        IsLoggedIn = true;
                }

                _ICon.OnReceivePaket(this, node);
            }
            if (_ConnectionThread == Thread.CurrentThread)
                Close();
        }

        public bool Send(Node pNode)
        {
            try
            {
                // Returns false instead of throwing when the socket is down or receiving has
                // stopped.
                if (_TcpClient == null || !_TcpClient.Connected || _NStream == null || !_NStream.CanWrite || !ContinueReceive)
                    return false;

                Debug.WriteLine("[{0}] Sending: " + pNode.Name, Port);
                byte[] nodeData = MainNode.GetBytes(pNode);
                byte[] lengthPrefix = ToServer.WriteLength(nodeData.Length);

                // Prefix and body share one buffer so each frame goes out in a single write.
                var send = new byte[nodeData.Length + lengthPrefix.Length];
                lengthPrefix.CopyTo(send, 0);
                nodeData.CopyTo(send, lengthPrefix.Length);

                _NStream.Write(send, 0, send.Length);
                _NStream.Flush();
                return true;
            } catch (Exception ex)
            {
                Debug.WriteLine("ERROR: could not write to the net: " + ex.Message);
                Close();
                return false;
            }
        }
    }
}

/*
 * Stand-in for the chat server and the game server, which no machine here can reach: a plain
 * console program on loopback that plays both sides of one sign-up, not a rebuild of either. Every
 * node goes through stubs/KNode and the full tree below; chat tokens travel in KNClient's wire
 * format, game nodes in the frames that FromServer reads and ToServer writes. It prints a line for
 * each node it receives and sends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using KNode;
using KnuddelsGameServerConnection.Network;

namespace Server
{
    /// <summary>
    /// Two loopback listeners accept connections on background threads, one thread per client. The
    /// chat side stores a new random password under the nickname, answers the hash check, then
    /// sends MODULE_INIT with the game port, that password and GameId. The game side accepts LOGIN
    /// only if the name and password match a stored pair, so the chat login has to come first;
    /// otherwise it answers WRONG_PASSWORD. After a JOIN_ROOM with GameId, it offers the Anmelden
    /// and Zuschauen buttons, and a click with controller id 1 (Anmelden) adds the player to
    /// Players. A hash mismatch on either side gets CHANGE_PROTOCOL carrying Tree. Passwords,
    /// Players and Lines are shared by these threads and are read and written only under locks.
    /// Dispose stops both listeners and closes every accepted client.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Starts with the names and definitions of Protocol.StandardTree, so both trees read the
        /// protocol handshake alike.
        /// </summary>
        public const string Tree = "1161065566;20;PROTOCOL_HASH;CONFIRM_PROTOCOL_HASH;PROTOCOL_CONFIRMED;PROTOCOL_DATA;CHANGE_PROTOCOL;"
            + "LOGIN;USER_NAME;PASSWORD;LOGGIN_PROCESSED;LOGGIN_RESULT;WRONG_PASSWORD;LOGGED_IN;GAME_ID;JOIN_ROOM;LEAVE_ROOM;"
            + "OUT_OF_TURN_CONTROLS;REGULAR_BUTTON;FULL_BUTTON_SETTINGS;TEXT;CLICK_MSG;VOID_CONTROLLER;CONTROLLER_ID;"
            + "MODULE_INIT;CHANNEL_NAME;MODULE_ID;CLASS_NAME;KEY_VALUE;KEY;VALUE;;"
            + "5;;20;;;9;;23;;26;27;;9;;9;;29;;1;30;31;;;;9;;32;;32;;11;36;;37;39;;38;;9;;9;;41;;5;;"
            + "43;44;45;11;46;;9;;9;;9;;47;48;;9;;9;;:";
        public const string GameId = "1";
        /// <summary>
        /// A button's CLICK_MSG is its place in this list, counted from 1.
        /// </summary>
        private static readonly string[] Buttons = { "Anmelden", "Zuschauen", "Abmelden" };

        public readonly Node MainNode = (Node)Tree;
        /// <summary>
        /// The one-time password issued to each nickname at its chat login.
        /// </summary>
        public readonly Dictionary<string, string> Passwords = new Dictionary<string, string>();
        public readonly HashSet<string> Players = new HashSet<string>();
        public readonly List<string> Lines = new List<string>();

        private readonly TcpListener _Chat, _Game;
        private readonly List<TcpClient> _Clients = new List<TcpClient>();

        public int ChatPort { get { return ((IPEndPoint)_Chat.LocalEndpoint).Port; } }
        public int GamePort { get { return ((IPEndPoint)_Game.LocalEndpoint).Port; } }

        public StandIn(int pChatPort, int pGamePort)
        {
            _Chat = Listen(pChatPort, ServeChat);
            _Game = Listen(pGamePort, ServeGame);
        }

        static void Main()
        {
            var standIn = new StandIn(2710, 2711);
            Console.WriteLine("Chat on 127.0.0.1:{0}, game on 127.0.0.1:{1}", standIn.ChatPort, standIn.GamePort);
            Thread.Sleep(Timeout.Infinite);
        }

        private TcpListener Listen(int pPort, Action<Stream> pServe)
        {
            var listener = new TcpListener(IPAddress.Loopback, pPort);
            listener.Start();
            Start(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_Clients)
                        _Clients.Add(client);
                    Start(() => pServe(client.GetStream()));
                }
            });
            return listener;
        }

        private static void Start(Action pAction)
        {
            // A connection or listener that is closed or sends what this stand-in cannot read
            // just ends its thread.
            new Thread(() =>
            {
                try { pAction(); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        private void ServeChat(Stream pStream)
        {
            var reader = new BinaryReader(pStream);
            var writer = new BinaryWriter(pStream);
            string[] login = reader.ReadString().Split('\0');
            string nickname = login[1], password = Guid.NewGuid().ToString("N");
            lock (Passwords)
                Passwords[nickname] = password;
            Print("chat < login " + nickname + " into " + login[3]);
            writer.Write("5");
            Print("chat > 5");

            Node confirm = MainNode.Read(reader.ReadString(), "q\0".Length);
            Print("chat < " + confirm.Name);
            Node reply = ProtocolReply(confirm);
            writer.Write(":\0" + MainNode.GetString(reply));
            Print("chat > " + reply.Name);

            Node init = MainNode.CopyRef("MODULE_INIT");
            init.Add("CHANNEL_NAME", login[3]);
            init.Add("MODULE_ID", "1");
            init.Add("CLASS_NAME", "SitOut");
            init.Add("KEY_VALUE", new ArrayList { KeyValue("serverPort", GamePort.ToString()), KeyValue("oneTimePassword", password), KeyValue("gameId", GameId) });
            writer.Write(":\0" + MainNode.GetString(init));
            Print("chat > MODULE_INIT");
            while (true)
                Print("chat < " + reader.ReadString());
        }

        private void ServeGame(Stream pStream)
        {
            string player = null;
            while (true)
            {
                Node node = MainNode.Read(FromServer.ReadNodePaket(pStream));
                Print("game < " + node.Name);
                switch (node.Name)
                {
                    case "CONFIRM_PROTOCOL_HASH":
                        Send(pStream, ProtocolReply(node));
                        break;
                    case "LOGIN":
                        string name = node.Get<string>("USER_NAME"), password;
                        bool isValid;
                        lock (Passwords)
                            isValid = Passwords.TryGetValue(name, out password) && password == node.Get<string>("PASSWORD");
                        player = isValid ? name : null;
                        Print(name + (isValid ? " logged in" : " refused"));
                        Node result = MainNode.CopyRef("LOGGIN_PROCESSED");
                        result.Add("LOGGIN_RESULT", (byte)MainNode.GetValue("LOGGIN_RESULT", isValid ? "LOGGED_IN" : "WRONG_PASSWORD"));
                        Send(pStream, result);
                        break;
                    case "JOIN_ROOM":
                        if (player != null && node.Get<string>("GAME_ID") == GameId)
                            Send(pStream, Controls("Anmelden", "Zuschauen"));
                        break;
                    case "VOID_CONTROLLER":
                        if (player == null || node.Get<long>("CONTROLLER_ID") != Array.IndexOf(Buttons, "Anmelden") + 1)
                            break;
                        lock (Players)
                            Players.Add(player);
                        Print(player + " signed up");
                        Send(pStream, Controls("Abmelden"));
                        break;
                    case "LEAVE_ROOM":
                        lock (Players)
                            Players.Remove(player);
                        Print(player + " left");
                        break;
                }
            }
        }

        private Node ProtocolReply(Node pConfirm)
        {
            if (pConfirm.Get<long>("PROTOCOL_HASH") == long.Parse(MainNode.Hash))
                return MainNode.CopyRef("PROTOCOL_CONFIRMED");
            Node node = MainNode.CopyRef("CHANGE_PROTOCOL");
            node.Add("PROTOCOL_DATA", Tree);
            return node;
        }

        private Node KeyValue(string pKey, string pValue)
        {
            Node node = MainNode.CopyRef("KEY_VALUE");
            node.Add("KEY", pKey);
            node.Add("VALUE", pValue);
            return node;
        }

        private Node Controls(params string[] pTexts)
        {
            var buttons = new ArrayList();
            foreach (string text in pTexts)
            {
                Node settings = MainNode.CopyRef("FULL_BUTTON_SETTINGS");
                settings.Add("TEXT", text);
                Node button = MainNode.CopyRef("REGULAR_BUTTON");
                button.Add("FULL_BUTTON_SETTINGS", settings);
                button.Add("CLICK_MSG", (Array.IndexOf(Buttons, text) + 1).ToString());
                buttons.Add(button);
            }
            Node node = MainNode.CopyRef("OUT_OF_TURN_CONTROLS");
            node.Add("REGULAR_BUTTON", buttons);
            return node;
        }

        private void Send(Stream pStream, Node pNode)
        {
            byte[] data = MainNode.GetBytes(pNode);
            pStream.Write(ToServer.WriteLength(data.Length));
            pStream.Write(data);
            Print("game > " + pNode.Name);
        }

        private void Print(string pLine)
        {
            lock (Lines)
                Lines.Add(pLine);
            Console.WriteLine(pLine);
        }

        public void Dispose()
        {
            _Chat.Stop();
            _Game.Stop();
            lock (_Clients)
                _Clients.ForEach(client => client.Close());
        }
    }
}

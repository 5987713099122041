/*
 * Drives a chat client through protocol confirmation and on to a game server sign-up. Chat tokens
 * arrive in OnReceive, which answers a token starting with "5" with the current protocol hash and
 * passes tokens starting with ":" to HandleModulToken. That method can swap the shared MainNode
 * tree for a CHANGE_PROTOCOL payload, at most once. On MODULE_INIT it opens a GSConnection, which
 * calls back through IConnection so that OnReceivePaket can join the room and click the sign-up
 * button.
 */
using System;
using System.Linq;
using System.Text;
using KNLib;
using KnuddelsGameServerConnection;
using KnuddelsGameServerConnection.Network;
using LordeRex;
using LordeRex.EventCollection;
using KNode;

namespace LordeRex.Poker
{
    class SitOut : KNClient,IConnection
    {
        private bool _IsProtocolUpdated = false;
        /// <summary>
        /// Static, so every instance shares this one protocol tree for reading and building
        /// packets, and HandleModulToken may replace it.
        /// </summary>
        public static Node MainNode = (Node)Protocol.StandardTree;

        public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;
        /// <summary>
        /// Collects every raw chat token in arrival order, read back through Log.
        /// </summary>
        private readonly StringBuilder _Log = new StringBuilder();

        //Data
        private string _Nickname;
        private string _Password;
        private string _Channel;

        public string Nickname { get { return _Nickname; } private set { _Nickname = value; } }
        public string Password { get { return _Password; } private set { _Password = value; } }
        public string Channel { get { return _Channel; } private set { _Channel = value; } }

        public string Log { get { return _Log.ToString(); } }

        /// <summary>
        /// IsRequestSend becomes true once a sign-up click is sent, and IsRegister once a button
        /// reading exactly "Abmelden" is seen.
        /// </summary>
        public bool IsRequestSend { get; private set; }
        public bool IsRegister { get; private set; }

        public override void OnReceive(string token)
        {
            base.OnReceive(token);
            _Log.Append(token);

            if (token.StartsWith("5"))
            {
                // The hash of the current MainNode must parse as a long, or long.Parse throws
                // here.
                Node data = MainNode.CopyRef("CONFIRM_PROTOCOL_HASH");
                data.Add("PROTOCOL_HASH", long.Parse(MainNode.Hash));
                Send("q\0" + MainNode.GetString(data));
            }
            if (token.StartsWith(":"))
            {
                HandleModulToken(token);
            }
        }

        private void HandleModulToken(string pToken)
        {
            if ( !pToken.StartsWith(":")) return;
            Node node=null;
            try
            {
                // Parsing starts after the two-character ":\0" prefix, and a token that fails to
                // parse is dropped without a message.
                node = MainNode.Read(pToken, ":\0".Length);
            }
            catch (Exception)
            {
                return;
            }
            // The flag lets only the first CHANGE_PROTOCOL or PROTOCOL_CONFIRMED count, so a later
            // CHANGE_PROTOCOL leaves MainNode unchanged.
            if (!_IsProtocolUpdated && (node.Name.Equals("CHANGE_PROTOCOL") || node.Name.Equals("PROTOCOL_CONFIRMED")))
            {
                if (node.Name.Equals("CHANGE_PROTOCOL")) MainNode = (Node)node.Get<string>("PROTOCOL_DATA");
                _IsProtocolUpdated = true;
                
            }
            switch (node.Name)
            {
                case "MODULE_INIT":
                    string channelName = node.Get<string>("CHANNEL_NAME");
                    string moduleId = node.Get<string>("MODULE_ID");
                    string className = node.Get<string>("CLASS_NAME");
                    var keyValue = node.ToStringDictionary(node.Get<System.Collections.ArrayList>("KEY_VALUE"));
                    int port;
                    // A non-numeric serverPort ends handling without connecting.
                    if (!Int32.TryParse(keyValue["serverPort"], out port)) return;
                    ProgressChanged(ProgressType.Info, "Gameserver Connection:\nChannelname:");
                    // Passing this instance as IConnection routes the server's packets back into
                    // OnReceivePaket.
                    GSConnection connection = new GSConnection(this, port, keyValue["oneTimePassword"], keyValue["gameId"]);
                    connection.StartConnection();
                    break; 
            }
        }

        public void Login(string pNickname, string pPassword, string pChannel)
        {
            base.Login(pNickname, pPassword, pChannel);
            Nickname = pNickname;
            Password = pPassword;
            Channel = pChannel;
            ProgressChanged(ProgressType.Message, Nickname + " wird in den Channel " + Channel + " eingeloggt..");
        }

        #region IConnection Members

        public string GetNickname()
        {
            return Nickname;
        }

        public void OnReceivePaket(GSConnection pSender, Node pNode)
        {
            // The room is joined only for a LOGGIN_PROCESSED packet that arrives while the
            // connection reports IsLoggedIn.
            if (pNode.Name.Equals("LOGGIN_PROCESSED") && pSender.IsLoggedIn)
            {
                pSender.Send(Paket.JoinRoom(pSender.GameId));
            }
            ProgressChanged(ProgressType.Message, "Nodename: " + pNode.Name);
            if (pNode.Name.Equals("OUT_OF_TURN_CONTROLS"))
            {
                // A button whose text contains "Anmelden" is clicked by sending VOID_CONTROLLER
                // with its CLICK_MSG parsed as a long; that packet is built from GSConnection's
                // tree, not this class's MainNode.
                foreach (Node node in pNode.Get<System.Collections.ArrayList>("REGULAR_BUTTON"))
                {
                    string text = node["FULL_BUTTON_SETTINGS"].Get<string>("TEXT");
                    if (text.Contains("Anmelden"))
                    {
                        string id = node.Get<string>("CLICK_MSG");
                        Node data = GSConnection.MainNode.CopyRef("VOID_CONTROLLER");
                        data.Add("CONTROLLER_ID", long.Parse(id));
                        pSender.Send(data);
                        IsRequestSend = true;
                    }
                    else if (text.Equals("Abmelden"))
                    {
                        IsRegister = true;
                        ProgressChanged(ProgressType.Message, "Angemeldet!");
                    }
                }
            }
        }

        #endregion

        public void ProgressChanged(ProgressType pType, string pMessage)
        {
            // Does nothing when no handler is subscribed.
            if (OnProgressChanged != null) OnProgressChanged(this, new ProgressChangedEventArgs(pType, pMessage));
        }
        
    }
}

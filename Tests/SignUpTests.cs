/*
 * The sign-up jobs through SitOut and GSConnection as Program joins them, against the stand-in
 * servers of stubs/Server on loopback.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using KNode;
using KnuddelsGameServerConnection;
using KnuddelsGameServerConnection.Network;
using LordeRex.Poker;
using Server;
using Xunit;

namespace Tests
{
    public class SignUpTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose free ports; ChatPort and GamePort read them back.
        /// </summary>
        private readonly StandIn _Server = new StandIn(0, 0);
        private readonly SitOut _SitOut = new SitOut();
        private readonly ConcurrentQueue<string> _Messages = new ConcurrentQueue<string>();

        public SignUpTests()
        {
            // KNClient.Connect splits this setting by ',' and picks one entry by index, so the
            // single entry here is index 0, as in Connect(0).
            Environment.SetEnvironmentVariable("KNLIB_SERVERS", "127.0.0.1:" + _Server.ChatPort);
            Environment.SetEnvironmentVariable("GSCONNECTION_HOST", "127.0.0.1");
            GSConnection.MainNode.UpdateTree(Protocol.StandardTree);
            SitOut.MainNode = (Node)Protocol.StandardTree;
            _SitOut.OnProgressChanged += (sender, e) => _Messages.Enqueue(e.Message);
        }

        public void Dispose()
        {
            _Server.Dispose();
        }

        /// <summary>
        /// Polls up to 200 times, 25 ms apart (about 5 s), then asserts once more, so a condition
        /// that never comes true fails the test instead of hanging it.
        /// </summary>
        private static void Until(Func<bool> pCondition)
        {
            for (int i = 0; i < 200 && !pCondition(); i++)
                Thread.Sleep(25);
            Assert.True(pCondition());
        }

        private int Printed(string pLine)
        {
            lock (_Server.Lines)
                return _Server.Lines.Count(line => line == pLine);
        }

        /// <summary>
        /// A game connection for Tester, whose one-time password is "otp", hosted by SitOut.
        /// </summary>
        private GSConnection StartGame(string pPassword)
        {
            _SitOut.Login("Tester", "<password>", "Poker Stundenfinale");
            // Putting "otp" into Passwords directly makes the game login check against it.
            lock (_Server.Passwords)
                _Server.Passwords["Tester"] = "otp";
            var connection = new GSConnection(_SitOut, _Server.GamePort, pPassword, StandIn.GameId);
            connection.StartConnection();
            return connection;
        }

        /// <summary>
        /// Builds a module token the way StandIn's chat side writes one: ":\0" followed by the
        /// node's string form in the current SitOut.MainNode tree.
        /// </summary>
        private static string ModuleToken(string pName, string pField, object pValue)
        {
            Node node = SitOut.MainNode.CopyRef(pName);
            node.Add(pField, pValue);
            return ":\0" + SitOut.MainNode.GetString(node);
        }

        [Fact]
        public void ProgramRunSignsUp()
        {
            _SitOut.Login("ExampleUser", "<password>", "Poker Stundenfinale");
            _SitOut.Connect(0);
            // StandIn adds a player only after a VOID_CONTROLLER for the "Anmelden" button, which
            // needs a valid game login and a JOIN_ROOM first, so the name in Players shows the
            // whole chain ran.
            Until(() => _SitOut.IsRegister);
            Assert.Contains("ExampleUser", _Server.Players);
            Assert.Contains("Angemeldet!", _Messages);
        }

        [Fact]
        public void RefusedLoginJoinsNoRoom()
        {
            GSConnection connection = StartGame("wrong");
            Until(() => _Messages.Contains("Nodename: LOGGIN_PROCESSED"));
            Thread.Sleep(200);
            Assert.False(connection.IsLoggedIn);
            Assert.Equal(0, Printed("game < JOIN_ROOM"));
        }

        [Fact]
        public void NonNumericServerPortOpensNoGameConnection()
        {
            // CopyRef throws KeyNotFoundException for a name its tree lacks; StandIn.Tree defines
            // KEY_VALUE and MODULE_INIT.
            SitOut.MainNode = (Node)StandIn.Tree;
            Node serverPort = SitOut.MainNode.CopyRef("KEY_VALUE");
            serverPort.Add("KEY", "serverPort");
            serverPort.Add("VALUE", "x");
            _SitOut.OnReceive(ModuleToken("MODULE_INIT", "KEY_VALUE", new ArrayList { serverPort }));
            Assert.DoesNotContain(_Messages, message => message.StartsWith("Gameserver Connection"));
        }

        [Fact]
        public void BadModuleTokenIsDroppedAndOnlyTheFirstChangeProtocolCounts()
        {
            Node standardTree = SitOut.MainNode;
            // One char after the prefix is one byte, too short for the two-byte node id that Read
            // starts with.
            _SitOut.OnReceive(":\0\u00ff");
            Assert.Same(standardTree, SitOut.MainNode);

            _SitOut.OnReceive(ModuleToken("CHANGE_PROTOCOL", "PROTOCOL_DATA", StandIn.Tree));
            // The second change carries the standard tree, but the hash must stay StandIn's.
            _SitOut.OnReceive(ModuleToken("CHANGE_PROTOCOL", "PROTOCOL_DATA", Protocol.StandardTree));
            Assert.Equal(((Node)StandIn.Tree).Hash, SitOut.MainNode.Hash);
        }

        [Fact]
        public void CloseOnRequestLeavesTheRoomAndEndsQuietly()
        {
            GSConnection connection = StartGame("otp");
            Until(() => _SitOut.IsRegister);
            connection.Close();
            Until(() => Printed("Tester left") == 1);
            // The receive thread meets the closed socket meanwhile; the test process lives on.
            Thread.Sleep(200);
            Assert.DoesNotContain("Tester", _Server.Players);
        }

        [Fact]
        public void StartConnectionAfterCloseLogsInAgain()
        {
            GSConnection connection = StartGame("otp");
            Until(() => _SitOut.IsRegister);
            connection.Close();
            connection.StartConnection();
            Until(() => Printed("Tester logged in") == 2 && connection.IsLoggedIn);
        }

        [Fact]
        public void RefusedConnectionEndsQuietlyAndALaterStartConnects()
        {
            int port = _Server.GamePort;
            _Server.Dispose();
            _SitOut.Login("Tester", "<password>", "Poker Stundenfinale");
            var connection = new GSConnection(_SitOut, port, "otp", StandIn.GameId);
            connection.StartConnection();
            Thread.Sleep(200);
            using (var server = new StandIn(0, port))
            {
                lock (server.Passwords)
                    server.Passwords["Tester"] = "otp";
                connection.StartConnection();
                Until(() => connection.IsLoggedIn);
            }
        }

        [Fact]
        public void ServerClosingTheStreamClosesTheConnection()
        {
            GSConnection connection = StartGame("otp");
            Until(() => _SitOut.IsRegister);
            // Dispose closes every accepted client, which ends the game stream under the
            // connection.
            _Server.Dispose();
            Until(() => !connection.ContinueReceive);
            Assert.False(connection.Send(Paket.JoinRoom(StandIn.GameId)));
        }
    }
}

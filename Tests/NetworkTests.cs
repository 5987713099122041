/*
 * The game-server library's own rules: frame lengths as ToServer writes and FromServer reads
 * them, and Paket's nodes built from the shared GSConnection.MainNode before and after a
 * protocol change.
 */
using System.Collections.Generic;
using System.IO;
using KNode;
using KnuddelsGameServerConnection;
using KnuddelsGameServerConnection.Network;
using Server;
using Xunit;

// GSConnection.MainNode and SitOut.MainNode are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class NetworkTests
    {
        [Theory]
        [InlineData(128)]
        [InlineData(129)]
        [InlineData(8193)]
        public void FrameLengthReadsBackAsWritten(int pLength)
        {
            var stream = new MemoryStream(ToServer.WriteLength(pLength));
            Assert.Equal(pLength, FromServer.ReadLength(stream));
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void FrameCutShortEndsTheStream()
        {
            Assert.Throws<EndOfStreamException>(() => FromServer.ReadNodePaket(new MemoryStream(new byte[] { 4, 1 })));
        }

        [Fact]
        public void ChangedProtocolMakesPaketNodesBuildableAndReadable()
        {
            Node tree = GSConnection.MainNode;
            tree.UpdateTree(Protocol.StandardTree);
            Assert.Throws<KeyNotFoundException>(() => Paket.Login("ExampleUser", "secret"));

            Node change = tree.CopyRef("CHANGE_PROTOCOL");
            change.Add("PROTOCOL_DATA", StandIn.Tree);
            tree.UpdateTree(tree.Read(tree.GetBytes(change)).Get<string>("PROTOCOL_DATA"));

            Node login = tree.Read(tree.GetBytes(Paket.Login("ExampleUser", "secret")));
            Assert.Equal("LOGIN", login.Name);
            Assert.Equal("ExampleUser", login.Get<string>("USER_NAME"));
            Assert.Equal("secret", login.Get<string>("PASSWORD"));
            Node confirm = tree.Read(tree.GetBytes(Paket.ConfirmProtocolHash(long.Parse(tree.Hash))));
            Assert.Equal(long.Parse(tree.Hash), confirm.Get<long>("PROTOCOL_HASH"));
        }
    }
}

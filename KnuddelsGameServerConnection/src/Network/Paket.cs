/*
 * Builds outgoing nodes by copying a named template from the shared MainNode and filling its
 * fields, so every node and field name must exist in the current protocol tree.
 */
using KNode;

namespace KnuddelsGameServerConnection.Network
{
    public static class Paket
    {
        public static Node ConfirmProtocolHash(long pHash)
        {
            Node node = GSConnection.MainNode.CopyRef("CONFIRM_PROTOCOL_HASH");
            node.Add("PROTOCOL_HASH", long.Parse(GSConnection.MainNode.Hash));
            return node;
        }

        public static Node Login(string pUsername, string pPassword)
        {
            // GSConnection sends this once the protocol reply arrives, with the host's nickname
            // and the one-time password.
            Node node = GSConnection.MainNode.CopyRef("LOGIN");
            node.Add("USER_NAME", pUsername);
            node.Add("PASSWORD", pPassword);
            return node;
        }

        public static Node JoinRoom(string pGameId)
        {
            Node node = GSConnection.MainNode.CopyRef("JOIN_ROOM");
            node.Add("GAME_ID", pGameId);
            return node;
        }

        public static Node LeaveRoom(string pGameId)
        {
            Node node = GSConnection.MainNode.CopyRef("LEAVE_ROOM");
            node.Add("GAME_ID", pGameId);
            return node;
        }
    }
}

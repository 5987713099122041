/*
 * Host side: supplies the login nickname and receives every decoded node, called on the receive
 * thread.
 */
using KNode;

namespace KnuddelsGameServerConnection
{
    public interface IConnection
    {
        string GetNickname();
        void OnReceivePaket(GSConnection pSender, Node pNode);
    }
}

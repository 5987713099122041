/*
 * Replacement for the outside KNLib chat client, which is not in this repo. Connect opens a TCP
 * connection to the chat server that the setting KNLIB_SERVERS names (environment variable,
 * "host:port", several split by ','; the server index picks one) and hands every token it reads
 * to OnReceive on a background thread.
 * Wire format, both ways: each token as BinaryWriter writes a string, its UTF-8 byte length as a
 * 7-bit encoded number and then the bytes. The first token sent is the login,
 * "n\0" + nickname + "\0" + password + "\0" + channel, once both Login and Connect have happened.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace KNLib
{
    public class KNClient
    {
        private BinaryWriter _Writer;
        private string _LoginToken;

        public void Login(string pNickname, string pPassword, string pChannel)
        {
            _LoginToken = string.Join("\0", "n", pNickname, pPassword, pChannel);
            SendLogin();
        }

        public void Connect(int pServerIndex)
        {
            string[] server = Environment.GetEnvironmentVariable("KNLIB_SERVERS").Split(',')[pServerIndex].Split(':');
            NetworkStream stream = new TcpClient(server[0], int.Parse(server[1])).GetStream();
            var reader = new BinaryReader(stream);
            _Writer = new BinaryWriter(stream);
            new Thread(() =>
            {
                try
                {
                    while (true)
                        OnReceive(reader.ReadString());
                }
                catch (IOException)
                {
                    // The server closed the connection.
                }
            }) { IsBackground = true }.Start();
            SendLogin();
        }

        private void SendLogin()
        {
            if (_LoginToken != null && _Writer != null)
                Send(_LoginToken);
        }

        public void Send(string pToken)
        {
            _Writer.Write(pToken);
        }

        public virtual void OnReceive(string pToken)
        {
        }
    }
}

/*
 * Holds the initial tree text from which GSConnection.MainNode is built, plus the null separator
 * and its string form.
 */
namespace KnuddelsGameServerConnection.Network
{
    public static class Protocol
    {
        public static readonly char SplitChar = (char)0x00; //'\u0000'
        public static readonly string SplitStr = SplitChar.ToString();

        public static readonly string StandardTree = "1161065565;20;PROTOCOL_HASH;CONFIRM_PROTOCOL_HASH;PROTOCOL_CONFIRMED;PROTOCOL_DATA;CHANGE_PROTOCOL;;5;;20;;;9;;23;;:";

    }
}

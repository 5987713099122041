/*
 * Carries a progress message and its ProgressType to subscribers, and Program prints only the
 * Message.
 */
using System;

namespace LordeRex.EventCollection
{
    class ProgressChangedEventArgs:EventArgs
    {
        public string Message { get; private set; }
        public ProgressType Type { get; private set; }

        public ProgressChangedEventArgs(ProgressType pType, string pMessage)
        {
            Message = pMessage;
            Type = pType;
        }
    }
    enum ProgressType
    {
        Message,
        Info,
        Warning,
        Error
    }
}

/*
 * MessageException puts the code in brackets after the message, so ("0001", "x") gives "x [0001]".
 */
using System;

namespace DBUpgrader
{
    public class MessageException : Exception
    {
        public MessageException(string code, string message)
            : base(string.Format("{0} [{1}]", message, code))
        {
        }
    }
}

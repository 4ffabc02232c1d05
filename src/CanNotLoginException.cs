/*
 * Exception raised when logging in as a user fails; it carries only a message.
 */
using System;

namespace DBUpgrader
{
    /// <summary>
    /// ユーザーでログインできなかった場合の例外
    /// </summary>
    public class CanNotLoginException : Exception
    {
        public CanNotLoginException(string message)
            : base(message)
        {
        }
    }
}

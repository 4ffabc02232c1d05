/*
 * Plain Exception subclass; its constructor forwards the message and adds nothing.
 */
using System;

namespace DBUpgrader
{
    /// <summary>
    /// ユーザーが存在しない場合の例外
    /// </summary>
    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message)
            : base(message)
        {
        }
    }
}

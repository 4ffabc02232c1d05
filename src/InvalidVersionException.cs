/*
 * Plain Exception subclass whose only constructor hands the message to the base.
 */
using System;

namespace DBUpgrader
{
    /// <summary>
    /// インストールされているVVAULTのバージョンが異なる場合の例外
    /// </summary>
    public class InvalidVersionException : Exception
    {
        public InvalidVersionException(string message)
            : base(message)
        {
        }
    }
}

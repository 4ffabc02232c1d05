/*
 * Plain Exception subclass; its one constructor passes the message to the base unchanged.
 */
using System;

namespace DBUpgrader
{
    /// <summary>
    /// サービスを開始できなかった場合の例外
    /// </summary>
    public class ServiceNotStartedException : Exception
    {
        public ServiceNotStartedException(string message)
            : base(message)
        {
        }
    }
}

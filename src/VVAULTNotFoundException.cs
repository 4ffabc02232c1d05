/*
 * Derives from MessageException, so a catch of MessageException also catches it; code and message
 * go to the base.
 */
using System;

namespace DBUpgrader
{
    /// <summary>
    /// VVAULTがインストールされていない場合の例外
    /// </summary>
    public class VVAULTNotFoundException : MessageException
    {
        public VVAULTNotFoundException(string code, string message)
            : base(code, message)
        {
        }
    }
}

/*
 * Exception for a failed SQL operation; it hands the PostgreSQL error code to MessageException
 * first and the message second.
 */
using System;

namespace DBUpgrader
{
    /// <summary>
    /// DB操作（SQL実行）に失敗した場合の例外。codeはPostgreSQLのエラーコード
    /// </summary>
    public class FailDBControleException : MessageException
    {
        public FailDBControleException(string message, string code)
            : base(code, message)
        {
        }
    }
}

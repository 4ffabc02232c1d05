/*
 * Holds the DB login, defaulting to Constants' user and password, and can publish the password as
 * PGPASSWORD.
 */
using System;

namespace DBUpgrader
{
    /// <summary>
    /// データベースにアクセスするユーザー
    /// </summary>
    public class VVAULTUser
    {
        public string UserName { get; set; } = Constants.UserName;

        public string UserPass { get; set; } = Constants.UserPass;

        /// <summary>
        /// psqlなどがパスワードを使えるように、このプロセスの環境変数PGPASSWORDに設定する
        /// </summary>
        public void SetPGPASSWORD()
        {
            // The variable is process-wide, so every child process started afterwards inherits it.
            Environment.SetEnvironmentVariable("PGPASSWORD", UserPass);
        }
    }
}

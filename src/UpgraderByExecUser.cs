/*
 * UpgraderByExecUser is the AbstUpgrader variant that runs as the logged-in Windows user from
 * Environment.UserName. It supplies a DataUpgraderByExecUser and skips the secure-access removal.
 */
using DBUpgrader.Internal;
using log4net;
using System;

namespace DBUpgrader
{
    public class UpgraderByExecUser : AbstUpgrader
    {
        public UpgraderByExecUser() { }

        protected override AbstDataUpgrader getDataUpgrader()
        {
            return new Internal.DataUpgraderByExecUser();
        }

        // 実行ユーザーの場合は何もしない
        protected override void removeSecureAccessAuthority(Operation op) { }

        protected override string execUserName
        {
            get
            {
                return Environment.UserName;
            }
        }
    }
}

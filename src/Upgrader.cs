/*
 * Upgrader is the AbstUpgrader variant that runs work as the older install's service user, taken
 * from vvault7UserName. It supplies a DataUpgrader for the base class. It also removes the
 * secure-access authority on one instance's data folder when asked. The switch maps each Operation
 * to the matching data path from the base class.
 */
using DBUpgrader.Internal;
using log4net;
using System;

namespace DBUpgrader
{
    public class Upgrader : AbstUpgrader
    {
        public Upgrader() { }

        protected override AbstDataUpgrader getDataUpgrader()
        {
            return new Internal.DataUpgrader();
        }

        protected override string execUserName
        {
            get
            {
                return vvault7UserName;
            }
        }

        // ダンプ取得時の安全アクセスを削除する
        protected override void removeSecureAccessAuthority(Operation op)
        {
            // A new DataUpgrader is used here rather than the one from getDataUpgrader, so only
            // the user names and the data path are set on it.
            var dataUpgrader = new Internal.DataUpgrader();
            dataUpgrader.UserName = vvault7UserName;
            dataUpgrader.ExecUserName = execUserName;
            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.DBDataPath = Instance1DBDataPath;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.DBDataPath = Instance1BackupDBDataPath;
                    break;
                case Operation.Instance2:
                    dataUpgrader.DBDataPath = Instance2DBDataPath;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.DBDataPath = Instance2BackupDBDataPath;
                    break;
                default:
                    // Any Operation other than the four instance values stops here, before
                    // RemoveSecureAccessAuthority runs.
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
            dataUpgrader.RemoveSecureAccessAuthority();
        }
    }
}

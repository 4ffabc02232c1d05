/*
 * Adds handling of the new cluster to the base steps. It grants and later removes ExecUserName's
 * rights on the data folder, starts, stops and probes the server with pg_ctl, analyzes it after
 * the upgrade, and runs SQL through psql. The SQL methods build a fresh SQLExector from the
 * current properties on each call, so the server must be started first.
 */
using System.ComponentModel;
using System.IO;

namespace DBUpgrader.Internal
{
    /// <summary>
    /// VVAULT7のDBユーザーでアップグレードする。DBデータにそのユーザーの権限を付与し、アップグレード後に削除する
    /// </summary>
    public class DataUpgrader : AbstDataUpgrader
    {
        public override void InstallDB()
        {
            base.InstallDB();
            // Once the base has created the data folder, the execution user gets full control of
            // it; RemoveSecureAccessAuthority takes that control back.
            grantFullControl(DBDataPath);
        }

        /// <summary>
        /// InstallDBでDBデータに付与した権限を削除する
        /// </summary>
        public void RemoveSecureAccessAuthority()
        {
            exec("icacls", "", string.Format("{0} /remove {1} /T", ConfigurationUtil.QuoteStr(DBDataPath), ConfigurationUtil.QuoteStr(ExecUserName)), null);
        }

        /// <summary>
        /// PostgreSQLサーバが起動しているかを返す
        /// </summary>
        public bool StatusPostgreSQLServer()
        {
            try
            {
                // pg_ctl status exits non-zero when no server runs on the folder, and exec turns
                // that into Win32Exception; any other Win32Exception also gives false.
                exec(getToolPath("pg_ctl"), "", "status -D " + ConfigurationUtil.QuoteStr(DBDataPath), null);
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        public void StartPostgreSQLServer()
        {
            // -w waits until the server accepts connections; the server log goes to postgresql.log
            // inside the data folder.
            exec(getToolPath("pg_ctl"), "", string.Format("start -w -D {0} -l {1}",
                ConfigurationUtil.QuoteStr(DBDataPath), ConfigurationUtil.QuoteStr(Path.Combine(DBDataPath, "postgresql.log"))), null);
        }

        public void StopPostgreSQLServer()
        {
            // Fast mode rolls back open sessions instead of waiting for clients to disconnect.
            exec(getToolPath("pg_ctl"), "", "stop -w -m fast -D " + ConfigurationUtil.QuoteStr(DBDataPath), null);
        }

        /// <summary>
        /// pg_upgrade後の統計情報を作成する
        /// </summary>
        public void ExecAnalyzeNewCluster()
        {
            exec(getToolPath("vacuumdb"), "", string.Format("--all --analyze-in-stages -p {0} -U {1}", Port, ConfigurationUtil.QuoteStr(UserName)), null);
        }

        public void ExecSQL(string[] queries)
        {
            createSQLExector(queries).Execute(true);
        }

        /// <summary>
        /// SQLを実行し、結果の1行目を返す
        /// </summary>
        public string execQuery(string query)
        {
            return createSQLExector(new string[] { query }).ExecuteQuery();
        }

        /// <summary>
        /// UserNameのパスワードをUserPassにして、pg_hba.confの認証をtrustからmd5に変更する
        /// </summary>
        public void UpdateDBSetting()
        {
            // Each """" in this verbatim string yields two double quotes around UserName in the
            // SQL text.
            string sqlPassword = $@"ALTER ROLE """"{UserName}"""" WITH PASSWORD '{UserPass}'";
            createSQLExector(new string[] { sqlPassword }).Execute(false);

            string pgHbaPath = Path.Combine(DBDataPath, "pg_hba.conf");
            // Every occurrence of "trust", including any in comments, becomes "md5"; PostgreSQL
            // reads pg_hba.conf only at start or reload.
            File.WriteAllText(pgHbaPath, File.ReadAllText(pgHbaPath).Replace("trust", "md5"));
        }

        private SQLExector createSQLExector(string[] queries)
        {
            SQLExector sqlExector = new SQLExector();
            sqlExector.ExecutorPath = getToolPath("psql");
            sqlExector.UserName = UserName;
            sqlExector.Password = UserPass;
            sqlExector.Host = ServerName;
            sqlExector.Port = Port;
            sqlExector.DatabaseName = DBName;
            sqlExector.Queries = queries;
            return sqlExector;
        }
    }
}

/*
 * Runs the PostgreSQL command-line tools and icacls as child processes to create a new data folder
 * and move VVAULT7's data into it with pg_upgrade. Callers fill in the plain settings properties
 * before calling any method. Every tool run goes through exec, which logs console output and, for
 * pg_upgrade, passes the password as PGPASSWORD. InstallDB has to run before CheckPgUpgrade or
 * PgUpgrade, because pg_upgrade needs the new data folder to exist.
 */
using System.IO;
using System.Text;

namespace DBUpgrader.Internal
{
    /// <summary>
    /// PostgreSQLのツール（インストールフォルダー\pgsql\bin）でDBを作成・アップグレードする処理の基底クラス
    /// </summary>
    public abstract class AbstDataUpgrader
    {
        /// <summary>
        /// DBアップグレーダーのインストールフォルダー
        /// </summary>
        public string InstallPath { get; set; }

        /// <summary>
        /// VVAULT7のインストールフォルダー
        /// </summary>
        public string VVAULT7InstallPath { get; set; }

        /// <summary>
        /// DBへの接続ユーザ名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// DBへの接続パスワード
        /// </summary>
        public string UserPass { get; set; }

        /// <summary>
        /// DBサーバー名
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// アクセス権限を付与する実行ユーザー
        /// </summary>
        public string ExecUserName { get; set; }

        /// <summary>
        /// 移行先DBのポート番号
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// VVAULT7のDBのポート番号
        /// </summary>
        public string OldPort { get; set; }

        /// <summary>
        /// 移行先DBのデータ格納先
        /// </summary>
        public string DBDataPath { get; set; }

        /// <summary>
        /// VVAULT7のDBのデータ格納先
        /// </summary>
        public string VVAULT7DBDataPath { get; set; }

        /// <summary>
        /// pg_upgradeを実行するフォルダ（ログの出力先）
        /// </summary>
        public string LogFolderPath { get; set; }

        /// <summary>
        /// DB名
        /// </summary>
        public string DBName { get; set; }

        /// <summary>
        /// 移行先のDBデータを作成する（認証はtrust。UpdateDBSettingでmd5に変更する）
        /// </summary>
        public virtual void InstallDB()
        {
            // initdb uses trust authentication and no password, so the new cluster admits the user
            // without one until UpdateDBSetting switches pg_hba.conf to md5; the encoding is fixed
            // at UTF8 with the C locale.
            exec(getToolPath("initdb"), "", string.Format("-D {0} -U {1} -E UTF8 --locale=C -A trust",
                ConfigurationUtil.QuoteStr(DBDataPath), ConfigurationUtil.QuoteStr(UserName)), null);
            // Runs after initdb has created the folder and replaces its generated postgresql.conf
            // with the resource template, whose {0} receives Port.
            File.WriteAllText(Path.Combine(DBDataPath, "postgresql.conf"), string.Format(Properties.Resources.postgresql, Port));
        }

        /// <summary>
        /// DBアップグレーダーのpgsqlフォルダに実行ユーザーのフルコントロールを付与する
        /// </summary>
        public void SetFullPermissionsPgFolder()
        {
            grantFullControl(Path.Combine(InstallPath, "pgsql"));
        }

        /// <summary>
        /// pg_upgrade --checkでアップグレードできるか診断する
        /// </summary>
        public void CheckPgUpgrade()
        {
            pgUpgrade("--check ");
        }

        /// <summary>
        /// pg_upgradeでVVAULT7のDBデータを移行先に移す
        /// </summary>
        public void PgUpgrade()
        {
            pgUpgrade("");
        }

        private void pgUpgrade(string option)
        {
            // option carries its own trailing space: "--check " yields "--check -b ..." and ""
            // yields "-b ...". Lowercase flags name the VVAULT7 side (old bin, data, port) and
            // uppercase flags name the new side.
            string arguments = string.Format("{0}-b {1} -B {2} -d {3} -D {4} -p {5} -P {6} -U {7}",
                option,
                ConfigurationUtil.QuoteStr(getBinPath(VVAULT7InstallPath)),
                ConfigurationUtil.QuoteStr(getBinPath(InstallPath)),
                ConfigurationUtil.QuoteStr(VVAULT7DBDataPath),
                ConfigurationUtil.QuoteStr(DBDataPath),
                OldPort,
                Port,
                ConfigurationUtil.QuoteStr(UserName));
            // Runs inside LogFolderPath so that pg_upgrade's log files land there; UserPass
            // reaches the servers as PGPASSWORD.
            exec(getToolPath("pg_upgrade"), LogFolderPath, arguments, UserPass);
        }

        protected void grantFullControl(string path)
        {
            // (OI)(CI)F grants full control inherited by files and subfolders, and /T applies it
            // to everything already under path.
            exec("icacls", "", string.Format("{0} /grant {1} /T", ConfigurationUtil.QuoteStr(path), ConfigurationUtil.QuoteStr(ExecUserName + ":(OI)(CI)F")), null);
        }

        /// <summary>
        /// DBアップグレーダーのPostgreSQLのツールのパス
        /// </summary>
        protected string getToolPath(string toolName)
        {
            // Always points at this upgrader's own tools, never VVAULT7's; only pg_upgrade's -b
            // argument points at the old bin folder.
            return Path.Combine(getBinPath(InstallPath), toolName);
        }

        private string getBinPath(string installPath)
        {
            return Path.Combine(installPath, "pgsql", "bin");
        }

        /// <summary>
        /// プログラムを実行して、コンソール出力をログに書く
        /// </summary>
        /// <exception cref="System.ComponentModel.Win32Exception">終了コードが0以外</exception>
        protected void exec(string exePath, string workingDirectory, string arguments, string password)
        {
            using (ApplicationLauncher launcher = new ApplicationLauncher(exePath, workingDirectory))
            {
                launcher.setEncoding(Encoding.UTF8);
                // A null password leaves PGPASSWORD unset, which is how every call in these
                // classes except pg_upgrade runs.
                if (password != null)
                {
                    launcher.setEnvironment("PGPASSWORD", password);
                }
                launcher.IsConsoleRead = true;
                launcher.ConsoleMessageReceived += ConfigurationUtil.LogWriteHandler;
                launcher.exec(arguments);
            }
        }
    }
}

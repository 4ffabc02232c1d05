/*
 * Builds psql command lines from connection properties and runs them through ApplicationLauncher.
 * Execute runs each non-empty entry of Queries in order, one psql process per query, and parses
 * stderr to turn psql errors into exceptions. ExecuteQuery runs only Queries[0] in unaligned,
 * tuples-only mode and returns its first output line trimmed. Both first call createCommandBase,
 * which checks the required properties, and both pass the password in the PGPASSWORD environment
 * variable instead of on the command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace DBUpgrader.Internal
{
    /// <summary>
    /// SQL実行
    /// コマンドラインから psql(パス省略可)
    /// -U （ユーザ名） 
    /// -h （ホスト名） 
    /// -p （ポート番号）
    /// -d （データベース名）
    /// -c （SQL文）を実行する
    /// </summary>
    internal class SQLExector
    {

        private static readonly log4net.ILog logger = Log.GetLogger(Constants.LogFilePath);

        /// <summary>
        /// SQL実行プログラムへのフルパス
        ///     通常は psqlへのパスを指定する
        /// 　例えば C:¥xxxx¥yyyy¥bin¥psql.exe
        /// 環境変数を設定している場合は、psqlのみでも良い
        /// </summary>
        public String ExecutorPath { get; set; }

        /// <summary>
        /// DB接続時に使用するユーザ名
        /// </summary>
        public String UserName { get; set; }

        /// <summary>
        /// DB接続時に使用するパスワード
        /// </summary>
        public String Password { get; set; }

        /// <summary>
        /// DB接続時に使用するホスト名
        /// </summary>
        public String Host { get; set; }

        /// <summary>
        /// DB接続時に使用するポート番号
        /// </summary>
        public String Port { get; set; }

        /// <summary>
        /// DB接続時に使用するDB名
        /// </summary>
        public String DatabaseName { get; set; }

        /// <summary>
        /// 実行するSQL配列
        /// </summary>
        public String[] Queries { get; set; }

        /// <summary>
        /// フィールドデリミタ
        /// SQLの実行結果を取得する場合などに利用します。
        /// 指定しない場合は 垂直タブ（0x0B）
        /// </summary>
        public String[] FieldSeparator = {"\u000B", "\u000B"};

        /// <summary>
        /// Collects every missing name so one exception lists them all, e.g. "UserName, Port".
        /// Password is optional: without it PGPASSWORD is not set.
        /// </summary>
        private void CheckParameter()
        {
            List<String> errs = new List<String>();
            if (ExecutorPath == null || ExecutorPath.Equals(""))
            {
                errs.Add("ExecutorPath");
            }
            if (UserName == null || UserName.Equals(""))
            {
                errs.Add("UserName");
            }
            if (Host == null || Host.Equals(""))
            {
                errs.Add("Host");
            }
            if (Port == null || Port.Equals(""))
            {
                errs.Add("Port");
            }
            if (DatabaseName == null || DatabaseName.Equals(""))
            {
                errs.Add("DatabaseName");
            }
            if (Queries == null || Queries.Length == 0)
            {
                errs.Add("Queries");
            }

            if (0 < errs.Count)
            {
                String errmsg = String.Join(", ", errs);
                throw new System.ArgumentException("以下のパラメータが不足しています。\n" + errmsg);
            }
        }

        private StringBuilder createCommandBase()
        {
            CheckParameter();

            StringBuilder command = new StringBuilder();
            // Each option starts with a space, so the pieces can be concatenated without
            // separators.
            command.Append(" -U ").Append(UserName);
            command.Append(" -h ").Append(Host);
            command.Append(" -p ").Append(Port);
            command.Append(" -d ").Append(DatabaseName);
            // Verbose error output makes psql put the SQLSTATE code in error lines, which the
            // ERROR parsing in exec depends on; -X skips the user's psqlrc startup file.
            command.Append(" -v VERBOSITY=verbose ");
            command.Append(" -X ");
            return command;
        }

        /// <summary>
        /// psqlの実行
        /// </summary>
        /// <param name="arg">psqlへの引数</param>
        /// <param name="creh">コンソールからの読み込みをチェックを行うハンドラ</param>
        private void exec(String arg, ConsoleReadEventHandler creh, bool ignorError, bool showArguments)
        {
            // The empty working directory means the current folder.
            ApplicationLauncher launchApp = new ApplicationLauncher(ExecutorPath, "", showArguments);
            launchApp.setEncoding(Encoding.UTF8);
            //DB接続パスワードは環境変数で行う
            if (Password != null)
            {
                launchApp.setEnvironment("PGPASSWORD", Password);
            }

            // The handler below assigns these captured variables, and the catch block reads them
            // after launchApp.exec returns.
            String errmsg = null;
            String errcode = null;
            // Asynchronous mode is needed so stderr lines can be inspected as they arrive.
            launchApp.IsConsoleRead = true;
            // Handlers run in the order added: logging first, then the error parsing, then any
            // caller handler.
            launchApp.ConsoleMessageReceived += ConfigurationUtil.LogWriteHandler;
            launchApp.ConsoleMessageReceived += (proc, message, isError) =>
            {
                if (isError)
                {
                    // When errors are ignored, stderr is only logged and errmsg is never set.
                    if (ignorError)
                    {
                        logger.Error(message);
                    }
                    else if (message.StartsWith("psql:"))
                    {
                        // 接続エラーはメッセージのみを通知
                        errmsg = message + " DBへの接続設定などを確認して下さい";
                        // An empty code keeps the Trim call in the catch block from hitting null.
                        errcode = "";

                    }
                    else if (message.StartsWith("ERROR:"))
                    {
                        // psqlエラー
                        String[] errs = message.Split(':');
                        // With verbose output a line like "ERROR:  42P01: relation \"t\" does not
                        // exist" splits into " 42P01" (code) and the message text; text after any
                        // further colon is not included.
                        if (2 < errs.Length)
                        {
                            errmsg = errs[2];
                            errcode = errs[1];
                        }
                        else
                        {
                            // A line with no code, e.g. "ERROR:  syntax problem", leaves the text
                            // after "ERROR:" in errs[1].
                            errmsg = errs[1];
                            errcode = "";
                        }
                    }
                    else
                    {
                        // Other stderr lines, such as notices, details or hints, are only logged
                        // at Debug level.
                        logger.Debug(message);
                    }
                }
                else
                {
                    logger.Debug(message);
                }
            };

            // 指定されたハンドラがあれば出力ハンドラに設定
            if (creh != null)
            {
                launchApp.ConsoleMessageReceived += creh;
            }
            // クエリを指定する数だけ実行する
            for (int i = 0; i < Queries.Length; i++)
            {
                // Null or empty entries are skipped silently.
                if ((Queries[i] != null) && (!"".Equals(Queries[i])))
                {
                    try
                    {
                        // Each query runs as a separate psql process with the quoted SQL as its -c
                        // argument.
                        launchApp.exec(arg + " -c " + ConfigurationUtil.QuoteStr(Queries[i]));
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        // A message parsed from stderr takes precedence over the generic text
                        // chosen from the error code.
                        if (errmsg != null)
                        {
                            throw new FailDBControleException(errmsg.Trim(), errcode.Trim());
                        }
                        switch (e.ErrorCode)
                        {
                            case 1:
                                errmsg = "psqlエラー";
                                break;
                            case 2:
                                errmsg = "DB接続エラー";
                                break;
                            case 3:
                                errmsg = "スクリプトエラー";
                                break;
                            default:
                                errmsg = "psqlエラー(予期しないコード)";
                                break;
                        }
                        // With errors ignored, the failure is logged as a warning and the loop
                        // goes on to the next query.
                        if (ignorError)
                        {
                            logger.Warn(errmsg, e);
                        }
                        else
                        {
                            throw new System.InvalidOperationException(errmsg, e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SQLの実行
        /// </summary>
        public void Execute(bool showArguments)
        {
            StringBuilder command = createCommandBase();
            // -q makes psql print fewer informational messages.
            command.Append(" -q");
            exec(command.ToString(), null, false, showArguments);
        }

        /// <summary>
        /// SQLを実行し、結果の1行目を返す
        /// </summary>
        public String ExecuteQuery()
        {
            String result;
            // This launcher uses the default showArguments of true, so the SQL is logged.
            using (ApplicationLauncher launchApp = new ApplicationLauncher(ExecutorPath, ""))
            {
            
                StringBuilder command = createCommandBase();
                // Only the first element is used, and it is appended unquoted.
                if (FieldSeparator[0] != null)
                {
                    command.Append(" -F ").Append(FieldSeparator[0]);
                }
                // Unaligned, tuples-only output makes the first line the first row's fields joined
                // by the separator, e.g. "SELECT 1, 'a'" gives "1\va".
                command.Append(" -A -q -t ");
                // Only Queries[0] runs; other entries are ignored.
                command.Append(" -c ").Append(ConfigurationUtil.QuoteStr(Queries[0]));

                launchApp.setEncoding(Encoding.UTF8);
                //DB接続パスワードは環境変数で行う
                if (Password != null)
                {
                    launchApp.setEnvironment("PGPASSWORD", Password);
                }
                // Pull mode: only stdout is redirected and read directly below.
                launchApp.IsConsoleRead = false;

                // プロセスの実行
                launchApp.start(command.ToString());

                // コンソール出力した最初のデータを取得
                result = launchApp.readOutputLine();
                // Null means psql printed nothing, e.g. a query returning no rows. Trim also
                // removes leading or trailing vertical-tab separators, because they count as
                // whitespace.
                if (result != null)
                {
                    result = result.Trim();
                }

                // コンソールの終了
                launchApp.waitToEnd();
            }
            return result;
        }
    }
}

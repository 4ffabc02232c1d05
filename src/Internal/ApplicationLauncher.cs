/*
 * Runs an external program through System.Diagnostics.Process with redirected standard output, an
 * optional encoding and extra environment variables. IsConsoleRead picks one of two modes before
 * start: when true, stdout and stderr are read asynchronously and each non-null line is raised
 * through ConsoleMessageReceived; when false, only stdout is redirected and the caller pulls lines
 * with readOutputLine and then calls waitToEnd. setEncoding, setEnvironment and IsConsoleRead must
 * be set before start, because start copies them into a new ProcessStartInfo. exec combines start
 * with waiting and turns a non-zero exit code into Win32Exception. Each start disposes the
 * previous Process, so one instance drives one process at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace DBUpgrader.Internal
{
    /// <summary>
    /// コンソール画面からの出力を受けた場合に発生させるイベント
    /// </summary>
    /// <param name="proc">受信したApplicationLauncher</param>
    /// <param name="message">受信メッセージ</param>
    /// <param name="isError">標準エラー出力受信の場合は、true.　標準出力メッセージの場合はfalse</param>
    public delegate void ConsoleReadEventHandler(ApplicationLauncher proc, String message, bool isError);

    /// <summary>
    /// 外部プログラムを起動して、コンソール出力を受け取るクラス
    /// </summary>
    public class ApplicationLauncher : IDisposable
    {
        private static readonly log4net.ILog logger = Log.GetLogger(Constants.LogFilePath);

        private readonly string exePath;
        private readonly string workingDirectory;
        private readonly bool showArguments;
        /// <summary>
        /// Applied on every start; setting the same name again overwrites the earlier value.
        /// </summary>
        private readonly Dictionary<string, string> environment = new Dictionary<string, string>();
        /// <summary>
        /// Left null, the platform's default encoding is used for the redirected streams.
        /// </summary>
        private Encoding encoding;
        /// <summary>
        /// Replaced by each start and released by Dispose; readOutputLine and waitToEnd need a
        /// started process.
        /// </summary>
        private Process process;

        /// <summary>
        /// trueの場合、コンソール出力を1行ごとにConsoleMessageReceivedで通知する。
        /// falseの場合、readOutputLineで標準出力を読み込む。
        /// </summary>
        public bool IsConsoleRead { get; set; }

        /// <summary>
        /// In asynchronous mode this is raised on thread-pool threads, so handlers must not assume
        /// the caller's thread.
        /// </summary>
        public event ConsoleReadEventHandler ConsoleMessageReceived;

        /// <param name="exePath">実行するプログラム</param>
        /// <param name="workingDirectory">作業フォルダ（空文字の場合はカレントフォルダ）</param>
        /// <param name="showArguments">falseの場合、引数（パスワードを含む場合がある）をログに出力しない</param>
        public ApplicationLauncher(string exePath, string workingDirectory, bool showArguments = true)
        {
            this.exePath = exePath;
            this.workingDirectory = workingDirectory;
            this.showArguments = showArguments;
        }

        public void setEncoding(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public void setEnvironment(string name, string value)
        {
            environment[name] = value;
        }

        /// <summary>
        /// プログラムを実行して、終了とコンソール出力の終わりを待つ
        /// </summary>
        /// <exception cref="Win32Exception">終了コードが0以外</exception>
        public void exec(string arguments)
        {
            start(arguments);
            if (IsConsoleRead)
            {
                // The parameterless WaitForExit also waits for the asynchronous readers to reach
                // end of stream, so every line has been delivered before the exit code is checked.
                process.WaitForExit();
            }
            else
            {
                // stdout must be drained before waiting; otherwise a full pipe buffer can block
                // the child so it never exits.
                waitToEnd();
            }
            if (process.ExitCode != 0)
            {
                // The exit code becomes the exception's native error code.
                throw new Win32Exception(process.ExitCode, string.Format("{0}が終了コード{1}で終了しました。", exePath, process.ExitCode));
            }
        }

        /// <summary>
        /// プログラムを起動する
        /// </summary>
        public void start(string arguments)
        {
            // When showArguments is false, a fixed placeholder is logged instead of the arguments.
            logger.InfoFormat("{0} {1}", exePath, showArguments ? arguments : "（引数は表示しません）");
            ProcessStartInfo startInfo = new ProcessStartInfo(exePath, arguments);
            startInfo.WorkingDirectory = workingDirectory;
            // Shell execution must be off for stream redirection and the Environment dictionary to
            // work.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.StandardOutputEncoding = encoding;
            if (IsConsoleRead)
            {
                startInfo.RedirectStandardError = true;
                startInfo.StandardErrorEncoding = encoding;
            }
            foreach (KeyValuePair<string, string> variable in environment)
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }

            // Releases the previous process before a new one is created, so reusing the launcher
            // does not leak handles.
            Dispose();
            process = new Process();
            process.StartInfo = startInfo;
            if (IsConsoleRead)
            {
                // Handlers must be attached before Start, and
                // BeginOutputReadLine/BeginErrorReadLine can only be called after it.
                process.OutputDataReceived += (sender, e) => onReceived(e.Data, false);
                process.ErrorDataReceived += (sender, e) => onReceived(e.Data, true);
            }
            process.Start();
            if (IsConsoleRead)
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
        }

        /// <summary>
        /// 標準出力を1行読み込む（終わりの場合はnull）
        /// </summary>
        public string readOutputLine()
        {
            // Blocks until a line arrives and returns null at end of stream; valid only in pull
            // mode after start.
            return process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// 残りの標準出力を読み捨てて、プログラムの終了を待つ
        /// </summary>
        public void waitToEnd()
        {
            // Remaining output is read and discarded so the child can finish writing before the
            // wait.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }

        public void Dispose()
        {
            if (process != null)
            {
                process.Dispose();
                process = null;
            }
        }

        private void onReceived(string message, bool isError)
        {
            // A null line is the end-of-stream signal from Process and is not forwarded.
            if (message != null && ConsoleMessageReceived != null)
            {
                ConsoleMessageReceived(this, message, isError);
            }
        }
    }
}

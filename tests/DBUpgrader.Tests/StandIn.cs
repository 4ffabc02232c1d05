/*
 * Gives each test a fresh VVAULT 7 setup made by the stubs/vvault7 script in its own temporary
 * folder, and points this process's environment at it. It also provides helpers the tests use to
 * change and read that setup: Key=Value records under standin, per-cluster passwords, ports, and
 * psql and pg_ctl from the setup's pgsql/bin. Run is the one path for every external program, and
 * its non-zero exit becomes InvalidOperationException, which tests assert on. Dispose stops any
 * PostgreSQL server still running below the folder and then deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The tests share this process's environment (WINDOWS_STANDIN, PATH, PGPASSWORD): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DBUpgrader.Tests
{
    /// <summary>
    /// A stand-in VVAULT 7.16.0 made by stubs/vvault7 in a new folder, for one test.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries' folder until one holds stubs/vvault7. Past the
        /// file-system root, GetDirectoryName gives null and Path.Combine throws.
        /// </summary>
        public static readonly string StubsPath = findStubs(AppContext.BaseDirectory);

        public string Folder { get; }
        public string UpgraderPath => Path.Combine(Folder, "VVAULT9");
        public string TargetFolder => Path.Combine(Folder, "new");

        public StandIn(int instances, string account = "VVAULTUser")
        {
            // The "N" format gives 32 hex digits without hyphens, so every StandIn gets a distinct
            // folder.
            Folder = Path.Combine(Path.GetTempPath(), "vvault7-" + Guid.NewGuid().ToString("N"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // The script prints "export NAME=value" lines, and each one is applied to this
            // process's environment, with $PATH replaced by the current PATH.
            foreach (Match line in Regex.Matches(Run(Path.Combine(StubsPath, "vvault7"), null, Folder, instances.ToString(), account), @"export (\w+)=(.*)"))
            {
                // PATH is set only if it does not already begin with the stubs folder, so later
                // StandIns in the same process don't prepend it again.
                if (line.Groups[1].Value != "PATH" || !path.StartsWith(StubsPath + ":"))
                {
                    Environment.SetEnvironmentVariable(line.Groups[1].Value, line.Groups[2].Value.Replace("$PATH", path));
                }
            }
        }

        /// <summary>Sets Key=Value in a WINDOWS_STANDIN file, as a Windows administrator would change it.</summary>
        public void Set(string className, string name, string key, string value)
        {
            string path = Path.Combine(Folder, "standin", className, name);
            // Any existing line for the key is dropped and the new one is appended at the end. A
            // missing file throws.
            var lines = File.ReadAllLines(path).Where(line => !line.StartsWith(key + "=")).Append(key + "=" + value);
            File.WriteAllLines(path, lines);
        }

        /// <summary>Changes the DB account's password in each cluster, each *Service.config and the Windows account.</summary>
        public void SetPassword(string account, string password)
        {
            // Every *Service.config is handled. The role is changed by logging in with
            // "vvault7pass", and only that literal is replaced in the config, so a second call for
            // the same account fails in psql.
            foreach (string config in Directory.GetFiles(Path.Combine(Folder, "VVAULT7"), "*Service.config"))
            {
                Psql(OldPort(Path.GetFileName(config)), account, "vvault7pass", "postgres", $"ALTER ROLE \"{account}\" PASSWORD '{password}'");
                File.WriteAllText(config, File.ReadAllText(config).Replace("Password=vvault7pass", "Password=" + password));
            }
            Set("Win32_UserAccount", account, "Password", password);
        }

        public string Get(string className, string name, string key)
        {
            // Single throws when the key is absent or appears more than once.
            return File.ReadAllLines(Path.Combine(Folder, "standin", className, name))
                .Single(line => line.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        public string OldPort(string exeConfig)
        {
            // Returns the digits after the first "Port=" in the config, or "" when there are none.
            return Regex.Match(File.ReadAllText(Path.Combine(Folder, "VVAULT7", exeConfig)), @"Port=(\d+)").Groups[1].Value;
        }

        /// <summary>Runs one SQL statement with psql and returns its unaligned output.</summary>
        public string Psql(string port, string user, string password, string database, string sql)
        {
            // -X skips psqlrc, -A turns alignment off and -t prints tuples only, so a count comes
            // back as bare text such as "300" once Trim removes the newline.
            return Run(tool("psql"), password, "-X", "-A", "-t", "-h", "127.0.0.1", "-p", port, "-U", user, "-d", database, "-c", sql).Trim();
        }

        public void PgCtl(string action, string dataPath)
        {
            // -w waits until the server has started or stopped, and the server log goes beside the
            // data folder as "<dataPath>.log".
            Run(tool("pg_ctl"), null, action, "-w", "-D", dataPath, "-l", dataPath + ".log");
        }

        public void Dispose()
        {
            // A postmaster.pid marks a cluster still running. Each one is stopped in immediate
            // mode before the folder is deleted.
            foreach (string pid in Directory.GetFiles(Folder, "postmaster.pid", SearchOption.AllDirectories))
            {
                Run(tool("pg_ctl"), null, "stop", "-m", "immediate", "-D", Path.GetDirectoryName(pid));
            }
            Directory.Delete(Folder, true);
        }

        private string tool(string name)
        {
            return Path.Combine(Folder, "VVAULT7", "pgsql", "bin", name);
        }

        /// <summary>Runs a program (with PGPASSWORD when a password is given) and returns its output.</summary>
        public static string Run(string exePath, string password, params string[] args)
        {
            var startInfo = new ProcessStartInfo(exePath, args) { RedirectStandardOutput = true, RedirectStandardError = true };
            if (password != null)
            {
                startInfo.Environment["PGPASSWORD"] = password;
            }
            using (Process process = Process.Start(startInfo))
            {
                // stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill and stall the child.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    // The message carries the program's stderr, which tests check with
                    // Assert.Contains.
                    throw new InvalidOperationException(exePath + " exited with " + process.ExitCode + ": " + error.Result);
                }
                return output;
            }
        }

        private static string findStubs(string folder)
        {
            while (!File.Exists(Path.Combine(folder, "stubs", "vvault7")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            return Path.Combine(folder, "stubs");
        }
    }
}

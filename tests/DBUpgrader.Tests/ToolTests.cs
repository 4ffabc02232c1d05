/*
 * Tests the lower-level helpers on their own: DataUpgrader's query and SQL calls against a cluster
 * from a StandIn, ApplicationLauncher's output handling and exit codes using /bin/sh, and
 * ConfigurationUtil's free-port search and size formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DBUpgrader.Internal;
using Xunit;

namespace DBUpgrader.Tests
{
    public class ToolTests
    {
        [Fact]
        public void ExecSQL_ReportsPostgreSQLsErrorCodeAndConnectionErrors()
        {
            // `using var` disposes the StandIn, stopping its servers, when the method returns.
            using var standIn = new StandIn(1);
            var dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = Path.Combine(standIn.Folder, "VVAULT7");
            dataUpgrader.ServerName = Constants.ServerName;
            dataUpgrader.Port = standIn.OldPort(Constants.VVAULT7Instance1ExeConfig);
            dataUpgrader.DBName = Constants.Instance1DBName;
            dataUpgrader.UserName = "VVAULTUser";
            dataUpgrader.UserPass = "vvault7pass";
            // ExecuteQuery connects with UserPass too, not with this process's PGPASSWORD
            Environment.SetEnvironmentVariable("PGPASSWORD", "stale");
            Assert.Equal("300", dataUpgrader.execQuery("SELECT count(*) FROM fs_content"));

            // A PostgreSQL error becomes FailDBControleException whose message names the table and
            // ends with the SQLSTATE in brackets; 42P01 is PostgreSQL's undefined-table code.
            var rejected = Assert.Throws<FailDBControleException>(() => dataUpgrader.ExecSQL(new[] { "SELECT * FROM no_such_table" }));
            Assert.Contains("no_such_table", rejected.Message);
            Assert.EndsWith("[42P01]", rejected.Message);

            dataUpgrader.UserPass = "wrong";
            // A failed login is reported through the same exception type as a rejected statement.
            var connection = Assert.Throws<FailDBControleException>(() => dataUpgrader.ExecSQL(new[] { "SELECT 1" }));
            Assert.Contains("password authentication failed", connection.Message);
        }

        [Fact]
        public void ApplicationLauncher_HandsOnEachLineAndFailsOnExitCode()
        {
            var lines = new List<string>();
            var launcher = new ApplicationLauncher("/bin/sh", "");
            launcher.IsConsoleRead = true;
            launcher.ConsoleMessageReceived += (proc, message, isError) => { lock (lines) { lines.Add((isError ? "E:" : "O:") + message); } };

            // The shell's exit status 3 surfaces as the Win32Exception's NativeErrorCode.
            var e = Assert.Throws<Win32Exception>(() => launcher.exec("-c \"echo out; echo err >&2; exit 3\""));

            Assert.Equal(3, e.NativeErrorCode);
            // The two streams arrive on separate handlers in no fixed order, so the lines are
            // sorted before comparing.
            Assert.Equal(new[] { "E:err", "O:out" }, lines.ToArray().OrderBy(line => line));

            // Without IsConsoleRead nothing hands the output on: more of it than a pipe holds must not stop the program
            var quiet = new ApplicationLauncher("/bin/sh", "");
            // About 1 MB is more than a pipe buffer holds; Wait returns false if exec is still
            // blocked after 30 seconds.
            Assert.True(Task.Run(() => quiet.exec("-c \"head -c 1000000 /dev/zero\"")).Wait(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void GetFreePorts_SkipsListenersAndPortsHandedOut()
        {
            // Port 0 lets the OS pick a free port, which stays occupied for the whole test.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var defined = new List<int> { port + 1 };
            try
            {
                // In port..port+10, port is listening and port+1 is already handed out, so the two
                // free ports are port+2 and port+3, and they are appended to defined.
                Assert.Equal(new[] { port + 2, port + 3 }, ConfigurationUtil.GetFreePorts(Constants.ServerName, port, port + 10, 2, ref defined));
                Assert.Equal(new[] { port + 1, port + 2, port + 3 }, defined);
                // With the range cut to port..port+3, every port is now either listening or in
                // defined, so none can be returned.
                Assert.ThrowsAny<System.Exception>(() => ConfigurationUtil.GetFreePorts(Constants.ServerName, port, port + 3, 1, ref defined));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void GetFormatSizeString_StepsBy1024()
        {
            // 1023 stays in bytes. 1536 / 1024 = 1.5 KB. 48130000 / 1048576 ≈ 45.90 MB, shown with
            // one decimal. 2 << 40 is exactly 2 TB, and no ".0" is shown.
            Assert.Equal("1023 B", ConfigurationUtil.GetFormatSizeString(1023));
            Assert.Equal("1.5 KB", ConfigurationUtil.GetFormatSizeString(1536));
            Assert.Equal("45.9 MB", ConfigurationUtil.GetFormatSizeString(48130000));
            Assert.Equal("2 TB", ConfigurationUtil.GetFormatSizeString(2L << 40));
        }
    }
}

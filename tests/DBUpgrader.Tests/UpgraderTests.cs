/*
 * Drives Upgrader and UpgraderByExecUser through the same call order the example program uses,
 * against StandIn setups of one to four instances. Afterwards the tests start the new clusters and
 * check their data, roles, ports, service start modes, folder grants and log. Other tests stop
 * part-way, through prepare or single calls, to check error codes, rollback by DeleteDataFolders
 * and service restoring. The three static arrays are parallel: index i names the same instance in
 * each.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DBUpgrader.Tests
{
    public class UpgraderTests
    {
        private static readonly Operation[] operations = { Operation.Instance1, Operation.Instance1BackUp, Operation.Instance2, Operation.Instance2BackUp };
        private static readonly string[] dataFolders = { Constants.Instance1DBData, Constants.Instance1BackupDBData, Constants.Instance2DBData, Constants.Instance2BackupDBData };
        private static readonly string[] dbNames = { Constants.Instance1DBName, Constants.Instance1BKDBName, Constants.Instance2DBName, Constants.Instance2BKDBName };

        private static string newDataPath(StandIn standIn, int i)
        {
            // Each new cluster lies under the folder given to SetUpgradeFolder,
            // <TargetFolder>/<operation name>, in the instance's data folder name.
            return Path.Combine(standIn.TargetFolder, operations[i].ToString(), dataFolders[i]);
        }

        private static string newPort(StandIn standIn, int i)
        {
            // The new cluster's port is read from its postgresql.conf "port = N" line.
            return Regex.Match(File.ReadAllText(Path.Combine(newDataPath(standIn, i), "postgresql.conf")), @"port = (\d+)").Groups[1].Value;
        }

        private static string[] acl(StandIn standIn)
        {
            // Each line of the acl record is a path, a tab, and the grant on it.
            return File.ReadAllLines(Path.Combine(standIn.Folder, "standin", "acl"));
        }

        /// <summary>
        /// Stops before CheckPgUpgrade so tests can inspect or roll back the new clusters.
        /// </summary>
        private static void prepare(AbstUpgrader upgrader, StandIn standIn, int instances)
        {
            for (int i = 0; i < instances; i++)
            {
                upgrader.SetUpgradeFolder(operations[i], Path.Combine(standIn.TargetFolder, operations[i].ToString()));
            }
            upgrader.StopService();
            upgrader.BeforePgUpgrade(standIn.UpgraderPath);
        }

        private static void upgrade(AbstUpgrader upgrader, StandIn standIn, int instances)
        {
            upgrader.StartLog();
            prepare(upgrader, standIn, instances);
            for (int i = 0; i < instances; i++)
            {
                upgrader.CheckPgUpgrade(operations[i]);
                upgrader.PgUpgrade(operations[i]);
                upgrader.AfterPgUpgrade(operations[i]);
            }
            upgrader.CompleteLog();
        }

        [Fact]
        public void Upgrader_MovesEachInstanceToVVAULT9()
        {
            using var standIn = new StandIn(2);
            // A password containing '=' checks that the config's connection string is split only
            // at its first '='.
            standIn.SetPassword("VVAULTUser", "vv=7pass");
            // The log file persists across runs, so its current length is kept to read only what
            // this run writes.
            long logLength = File.Exists(Constants.LogFilePath) ? new FileInfo(Constants.LogFilePath).Length : 0;

            upgrade(new Upgrader(), standIn, 2);

            string port = newPort(standIn, 0);
            // The upgraded cluster is left stopped, so it is started here before querying.
            standIn.PgCtl("start", newDataPath(standIn, 0));
            Func<string, string> query = sql => standIn.Psql(port, Constants.UserName, Constants.UserPass, Constants.Instance1DBName, sql);
            Assert.Equal("300", query("SELECT count(*) FROM fs_content"));
            Assert.Equal("citext", query("SELECT extname FROM pg_extension WHERE extname = 'citext'"));
            Assert.Equal("2", query("SELECT count(*) FROM pg_proc WHERE proname IN ('arc_path_resolve', 'get_arc_ver_content') AND prosrc LIKE '%update_date%'"));
            Assert.Equal("2", query("SELECT count(*) FROM pg_indexes WHERE indexname IN ('fs_content_root_id_idx', 'fs_content_parent_id_idx')"));
            // Exactly one login role remains, VVAULTUser, with an md5 password.
            Assert.Equal("VVAULTUser|md5", query("SELECT rolname, left(rolpassword, 3) FROM pg_authid WHERE rolcanlogin"));
            // The old password no longer works: the account now logs in with Constants.UserPass.
            Assert.Throws<InvalidOperationException>(() => standIn.Psql(port, Constants.UserName, "vv=7pass", Constants.Instance1DBName, "SELECT 1"));

            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("9.1.0", File.ReadAllText(Path.Combine(standIn.TargetFolder, operations[i].ToString(), "backup_conf", "version.conf")));
            }
            Assert.Equal("Manual", standIn.Get("Win32_Service", Constants.SERVICE_ID_INSTANCE1_BACKUP_DB, "StartMode"));
            Assert.Equal("Disabled", standIn.Get("Win32_Service", Constants.SERVICE_ID_INSTANCE1_BACKUP_MAIN, "StartMode"));
            Assert.Equal("Disabled", standIn.Get("Win32_Service", Constants.SERVICE_ID_WEB_CONSOLE, "StartMode"));
            // pgsqlフォルダの権限は残り、データフォルダの権限は削除される
            Assert.Equal(new[] { Path.Combine(standIn.UpgraderPath, "pgsql") + "\tVVAULTUser:(OI)(CI)F" }, acl(standIn));

            // FileShare.ReadWrite lets the log be opened even while it is still open for writing.
            using var log = new FileStream(Constants.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            log.Position = logLength;
            string logged = new StreamReader(log).ReadToEnd();
            Assert.Contains("DBアップグレードを開始します", logged);
            Assert.Contains("DBアップグレードを完了しました", logged);
        }

        [Fact]
        public void UpgraderByExecUser_MovesFourInstancesAndRenamesTheDBAccount()
        {
            // The lowercase account "vvault7user" is expected to end up as the single non-system
            // role VVAULTUser.
            using var standIn = new StandIn(4, "vvault7user");

            upgrade(new UpgraderByExecUser(), standIn, 4);

            for (int i = 0; i < 4; i++)
            {
                string port = newPort(standIn, i);
                // Instance i gets a port in 10100 + 100i .. 10199 + 100i; for example, i = 2 gives
                // 10300..10399.
                Assert.InRange(int.Parse(port), 10100 + 100 * i, 10199 + 100 * i);
                standIn.PgCtl("start", newDataPath(standIn, i));
                // The setup holds 100 × (i + 3) rows per instance: 300, 400, 500, 600.
                Assert.Equal((100 * (i + 3)).ToString(), standIn.Psql(port, Constants.UserName, Constants.UserPass, dbNames[i], "SELECT count(*) FROM fs_content"));
                // The C# string gives the SQL pattern 'pg\_%', where the escaped underscore
                // excludes only roles starting with "pg_".
                Assert.Equal("VVAULTUser", standIn.Psql(port, Constants.UserName, Constants.UserPass, dbNames[i], "SELECT string_agg(rolname, ',') FROM pg_roles WHERE rolname NOT LIKE 'pg\\_%'"));
            }
            // The exec-user upgrader grants the pgsql folder to the account running the tests
            // instead of VVAULTUser, and leaves no data-folder grant.
            Assert.Equal(new[] { Path.Combine(standIn.UpgraderPath, "pgsql") + "\t" + Environment.UserName + ":(OI)(CI)F" }, acl(standIn));
        }

        [Fact]
        public void SetUpgradeFolder_RejectsAnUnknownInstance()
        {
            // An Operation value outside the four instances is refused with code 1005 before
            // anything else is done.
            var e = Assert.Throws<MessageException>(() => new Upgrader().SetUpgradeFolder((Operation)5, "/tmp"));
            Assert.Contains("[1005]", e.Message);
        }

        [Fact]
        public void StopService_NamesEachServiceThatDidNotStop()
        {
            using var standIn = new StandIn(2);
            // Setting StopCommand to false makes these two services fail to stop.
            standIn.Set("Win32_Service", Constants.SERVICE_ID_INSTANCE1_BACKUP_DB, "StopCommand", "false");
            standIn.Set("Win32_Service", Constants.SERVICE_ID_WEB_CONSOLE, "StopCommand", "false");
            var upgrader = new Upgrader();
            upgrader.SetUpgradeFolder(Operation.Instance1, standIn.TargetFolder);
            upgrader.SetUpgradeFolder(Operation.Instance1BackUp, standIn.TargetFolder);

            var e = Assert.Throws<MessageException>(() => upgrader.StopService());

            Assert.Contains("[1000]", e.Message);
            Assert.Contains(Constants.SERVICE_ID_INSTANCE1_BACKUP_DB, e.Message);
            Assert.Contains(Constants.SERVICE_ID_WEB_CONSOLE, e.Message);
            // The Instance1 DB service did stop, so it is not named among the failures.
            Assert.DoesNotContain(Constants.SERVICE_ID_INSTANCE1_DB + "もしくは", e.Message);
            // The services that could stop are left stopped despite the error, and the old
            // Instance1 cluster refuses connections.
            Assert.Equal("Stopped", standIn.Get("Win32_Service", Constants.SERVICE_ID_INSTANCE1_MAIN, "State"));
            Assert.Throws<InvalidOperationException>(() => standIn.Psql(standIn.OldPort(Constants.VVAULT7Instance1ExeConfig), "VVAULTUser", "vvault7pass", "postgres", "SELECT 1"));
        }

        [Fact]
        public void BeforePgUpgrade_MakesNewClusters_DeleteDataFoldersRemovesThem()
        {
            using var standIn = new StandIn(1);
            var upgrader = new Upgrader();

            prepare(upgrader, standIn, 1);

            string newData = newDataPath(standIn, 0);
            // PG_VERSION shows an initialized cluster.
            Assert.True(File.Exists(Path.Combine(newData, "PG_VERSION")));
            // Before the upgrade, both the pgsql folder and the new data folder are granted to
            // VVAULTUser; after a full upgrade, only the pgsql grant remains.
            Assert.Equal(new[] { Path.Combine(standIn.UpgraderPath, "pgsql") + "\tVVAULTUser:(OI)(CI)F", newData + "\tVVAULTUser:(OI)(CI)F" }, acl(standIn));

            upgrader.DeleteDataFolders();

            Assert.False(Directory.Exists(newData));
            // Only the new folder is removed; the old cluster's data stays.
            Assert.True(Directory.Exists(Path.Combine(standIn.Folder, "data", "Instance1", Constants.Instance1DBData)));
            Assert.Contains("[1008]", Assert.Throws<MessageException>(() => upgrader.CheckPgUpgrade(Operation.Instance1)).Message);
        }

        [Fact]
        public void BeforePgUpgrade_ReportsOtherVersionAndMissingSettings()
        {
            using var standIn = new StandIn(1);
            var upgrader = new Upgrader();
            // With a single-instance setup, Instance2 has no settings, giving 1004.
            upgrader.SetUpgradeFolder(Operation.Instance2, standIn.TargetFolder);
            Assert.Contains("[1004]", Assert.Throws<MessageException>(() => upgrader.BeforePgUpgrade(standIn.UpgraderPath)).Message);

            // Any product version other than the one expected gives 1003.
            standIn.Set("Win32_Product", "VVAULT", "Version", "8.0.0");
            Assert.Contains("[1003]", Assert.Throws<MessageException>(() => upgrader.BeforePgUpgrade(standIn.UpgraderPath)).Message);
        }

        [Fact]
        public void AfterPgUpgrade_ReportsFailureAndLeavesTheNewClusterStopped()
        {
            using var standIn = new StandIn(1);
            var upgrader = new UpgraderByExecUser();
            prepare(upgrader, standIn, 1);

            // pg_upgradeしていないクラスタにはVVAULTのDBがない
            var e = Assert.Throws<MessageException>(() => upgrader.AfterPgUpgrade(Operation.Instance1));

            Assert.Contains("[1010]", e.Message);
            // No postmaster.pid means the new cluster was stopped after the failure.
            Assert.False(File.Exists(Path.Combine(newDataPath(standIn, 0), "postmaster.pid")));
        }

        [Fact]
        public void RestoreServiceStatus_StartsOrStopsEachServiceAndLeavesNotAvailableAlone()
        {
            using var standIn = new StandIn(2);
            var upgrader = new Upgrader();
            upgrader.SetUpgradeFolder(Operation.Instance1, standIn.TargetFolder);
            upgrader.SetUpgradeFolder(Operation.Instance1BackUp, standIn.TargetFolder);
            upgrader.StopService();

            // Status arrays follow the instance order: 1 starts the service, 0 leaves it stopped,
            // and -1 leaves it alone.
            upgrader.RestoreAllDBServiceStatus(new[] { 1, 0, -1, -1 });
            upgrader.RestoreAllServiceStatus(new[] { -1, 1, -1, -1 });
            upgrader.RestoreWebServiceStatus(1);

            // Instance1's DB service was restored to running, so its old port accepts a login.
            Assert.Equal("1", standIn.Psql(standIn.OldPort(Constants.VVAULT7Instance1ExeConfig), "VVAULTUser", "vvault7pass", "postgres", "SELECT 1"));
            Assert.Equal("Stopped", standIn.Get("Win32_Service", Constants.SERVICE_ID_INSTANCE1_BACKUP_DB, "State"));
            Assert.Equal("Stopped", standIn.Get("Win32_Service", Constants.SERVICE_ID_INSTANCE1_MAIN, "State"));
            Assert.Equal("Running", standIn.Get("Win32_Service", Constants.SERVICE_ID_INSTANCE1_BACKUP_MAIN, "State"));
            Assert.Equal("Running", standIn.Get("Win32_Service", Constants.SERVICE_ID_WEB_CONSOLE, "State"));
        }
    }
}

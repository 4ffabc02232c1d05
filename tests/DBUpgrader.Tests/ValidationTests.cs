/*
 * Tests Validation against StandIn setups whose Windows records are edited per test, covering
 * install-path and version checks, per-instance validity, content counts, data sizes, account
 * login, and service status arrays with their error codes. Every test calls Initialize first
 * through the helper, as the example program does. Status arrays always have four entries in
 * instance order, with -1 or an empty string for instances the setup does not have.
 */
using System.IO;
using Xunit;

namespace DBUpgrader.Tests
{
    public class ValidationTests
    {
        private static Validation initialize()
        {
            var validation = new Validation();
            validation.Initialize();
            return validation;
        }

        [Fact]
        public void Initialize_FindsInstallPathAndEachInstancesValidity()
        {
            using var standIn = new StandIn(2);
            // A disabled DB service gives validity 1 where an enabled one gives 2, and the two
            // instances not created give 0.
            standIn.Set("Win32_Service", Constants.SERVICE_ID_INSTANCE1_BACKUP_DB, "StartMode", "Disabled");

            var validation = initialize();

            Assert.Equal(Path.Combine(standIn.Folder, "VVAULT7"), validation.GetVVAULTInstallPath());
            Assert.Equal(new[] { 2, 1, 0, 0 }, validation.GetDBServiceValidity());
        }

        [Fact]
        public void Initialize_ReportsMissingProductAndOtherVersion()
        {
            using var standIn = new StandIn(1);
            standIn.Set("Win32_Product", "VVAULT", "Version", "7.15.0");
            var otherVersion = Assert.Throws<MessageException>(() => initialize());
            Assert.Contains("[0001]", otherVersion.Message);
            // The version-mismatch message names both the found version and the expected one.
            Assert.Contains("7.15.0", otherVersion.Message);
            Assert.Contains("7.16.0", otherVersion.Message);

            File.Delete(Path.Combine(standIn.Folder, "standin", "Win32_Product", "VVAULT"));
            // Without the product record, Initialize throws VVAULTNotFoundException with code
            // 0000.
            var missing = Assert.Throws<VVAULTNotFoundException>(() => initialize());
            Assert.Contains("[0000]", missing.Message);
        }

        [Fact]
        public void GetContentCount_StartsTheStoppedDBServiceAndCountsEachInstance()
        {
            using var standIn = new StandIn(2);
            var validation = initialize();
            // The DB service is stopped after Initialize; GetContentCount must start it again and
            // leave it running.
            ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE1_DB);

            Assert.Equal(new[] { "300", "400", "", "" }, validation.GetContentCount());
            Assert.Equal(ServiceStatus.Running, ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_INSTANCE1_DB));
        }

        [Fact]
        public void GetContentCount_ReportsADBServiceThatCannotStart()
        {
            using var standIn = new StandIn(1);
            var validation = initialize();
            ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE1_DB);
            // A start command that fails makes the service unable to start, giving 0007 with the
            // service name.
            standIn.Set("Win32_Service", Constants.SERVICE_ID_INSTANCE1_DB, "StartCommand", "false");

            var e = Assert.Throws<MessageException>(() => validation.GetContentCount());
            Assert.Contains("[0007]", e.Message);
            Assert.Contains(Constants.SERVICE_ID_INSTANCE1_DB, e.Message);
        }

        [Fact]
        public void GetDBDataSize_GivesEachAvailableInstancesDataSize()
        {
            using var standIn = new StandIn(1);

            var sizes = initialize().GetDBDataSize();

            // A size reads like "45.9 MB": whole megabytes, or one decimal place.
            Assert.Matches(@"^\d+(\.\d)? MB$", sizes[0]);
            Assert.Equal(new[] { "", "", "" }, sizes[1..]);
        }

        [Fact]
        public void LoginVVAULTUser_PassesForTheDBAccountAndItsPassword()
        {
            using var standIn = new StandIn(1, "vvault7user");
            standIn.SetPassword("vvault7user", "vv=7pass");

            // Succeeds if no exception is thrown, with a lowercase account and a password
            // containing '='.
            initialize().LoginVVAULTUser();
        }

        [Fact]
        public void LoginVVAULTUser_ReportsWrongPasswordAndMissingAccount()
        {
            using var standIn = new StandIn(1);
            var validation = initialize();

            // A Windows password that differs from the configured one gives 0008; a missing
            // Windows account gives 0010.
            standIn.Set("Win32_UserAccount", "VVAULTUser", "Password", "changed");
            Assert.Contains("[0008]", Assert.Throws<MessageException>(() => validation.LoginVVAULTUser()).Message);

            File.Delete(Path.Combine(standIn.Folder, "standin", "Win32_UserAccount", "VVAULTUser"));
            Assert.Contains("[0010]", Assert.Throws<MessageException>(() => validation.LoginVVAULTUser()).Message);
        }

        [Fact]
        public void ServiceStatuses_AreRunningStoppedOrNotAvailable()
        {
            using var standIn = new StandIn(2);
            standIn.Set("Win32_Service", Constants.SERVICE_ID_INSTANCE1_MAIN, "State", "Stopped");
            // A Disabled web console reports -1 rather than its running state.
            standIn.Set("Win32_Service", Constants.SERVICE_ID_WEB_CONSOLE, "StartMode", "Disabled");
            var validation = initialize();

            Assert.Equal(new[] { 1, 1, -1, -1 }, validation.GetAllDBServiceStatus());
            Assert.Equal(new[] { 0, 1, -1, -1 }, validation.GetAllServiceStatus());
            Assert.Equal(-1, validation.GetWebServiceStatus());
        }

        [Fact]
        public void ServiceStatuses_ReportAServiceNeitherRunningNorStopped()
        {
            using var standIn = new StandIn(1);
            var validation = initialize();
            // Paused and pending states are neither running nor stopped, and each getter reports
            // its own code.
            standIn.Set("Win32_Service", Constants.SERVICE_ID_INSTANCE1_DB, "State", "Paused");
            standIn.Set("Win32_Service", Constants.SERVICE_ID_INSTANCE1_MAIN, "State", "Start Pending");
            standIn.Set("Win32_Service", Constants.SERVICE_ID_WEB_CONSOLE, "State", "Stop Pending");

            Assert.Contains("[0011]", Assert.Throws<MessageException>(() => validation.GetAllDBServiceStatus()).Message);
            Assert.Contains("[0013]", Assert.Throws<MessageException>(() => validation.GetAllServiceStatus()).Message);
            Assert.Contains("[0015]", Assert.Throws<MessageException>(() => validation.GetWebServiceStatus()).Message);
        }
    }
}

/*
 * Constants holds fixed settings for the upgrade: log locations, the installed-version check
 * value, service IDs, database names, config file names, data folder names, the target version and
 * the port ranges. Most values come in groups of four, one per instance and backup slot, in the
 * same order used by the four-element status arrays in Validation. The log paths are built from
 * the desktop folder at type initialization.
 */
using System;
using System.IO;

namespace DBUpgrader
{
    public class Constants
    {
        public static readonly string LogFolderName = "VVAULT_DB_Upgrader7to9";
        /// <summary>
        /// Static readonly fields are initialized in textual order, so LogFolderName must stay
        /// above this line and LogRootPath above LogFilePath, or they would read null.
        /// </summary>
        public static readonly string LogRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LogFolderName);
        /// <summary>
        /// These four are getters, so they rebuild the path on each access from LogRootPath and the
        /// Operation member's name, for example the desktop log folder plus "Instance1".
        /// </summary>
        public static string LogInstance1Path { get { return Path.Combine(LogRootPath, Operation.Instance1.ToString()); } }
        public static string LogInstance1BackUpPath { get { return Path.Combine(LogRootPath, Operation.Instance1BackUp.ToString()); } }
        public static string LogInstance2Path { get { return Path.Combine(LogRootPath, Operation.Instance2.ToString()); } }
        public static string LogInstance2BackUpPath { get { return Path.Combine(LogRootPath, Operation.Instance2BackUp.ToString()); } }
        public static readonly string LogFileName = "dbupgrade.log";
        public static readonly string LogFilePath = Path.Combine(LogRootPath, LogFileName);
        public static readonly string VVAULT7_VERSION = "7.16.0";
        public static readonly string APPLICATION_NAME = "VVAULT";
        /// <summary>
        /// Loopback address, so every database query in this program goes to the local machine.
        /// </summary>
        public static readonly string ServerName = "127.0.0.1";
        public static readonly string BACKUP_CONF_DIRECTORY_NAME = "backup_conf";
        /// <summary>
        /// The database names, the service IDs below and the data folder names follow the same
        /// order: slot 0 is instance 1, slot 1 its backup, slot 2 instance 2 and slot 3 its backup.
        /// </summary>
        public static readonly string Instance1DBName = "VVAULTDatabase";
        public static readonly string Instance1BKDBName = "VVAULTBackupDatabase";
        public static readonly string Instance2DBName = "VVAULTDRDatabase";
        public static readonly string Instance2BKDBName = "VVAULTDRBackupDatabase";

        public static readonly string SERVICE_ID_INSTANCE1_DB = "VVAULTDatabaseService";
        public static readonly string SERVICE_ID_INSTANCE1_BACKUP_DB = "VVAULTBackupDatabaseService";
        public static readonly string SERVICE_ID_INSTANCE2_DB = "VVAULTDRDatabaseService";
        public static readonly string SERVICE_ID_INSTANCE2_BACKUP_DB = "VVAULTDRBackupDatabaseService";

        /// <summary>
        /// These main service IDs are queried by Validation.GetAllServiceStatus, while the database
        /// service IDs above are queried by GetAllDBServiceStatus.
        /// </summary>
        public static readonly string SERVICE_ID_INSTANCE1_MAIN = "VVAULTVirtualDriveService2";
        public static readonly string SERVICE_ID_INSTANCE1_BACKUP_MAIN = "VVAULTBackupService2";
        public static readonly string SERVICE_ID_INSTANCE2_MAIN = "VVAULTDRService2";
        public static readonly string SERVICE_ID_INSTANCE2_BACKUP_MAIN = "VVAULTDRBackupService2";
        public static readonly string SERVICE_ID_WEB_CONSOLE = "VVAULTWebService";

        public static readonly string VVAULT7Instance1ExeConfig = "VVAULTVirtualDriveService.config";
        public static readonly string VVAULT7Instance1BackupExeConfig = "VVAULTBackupService.config";
        public static readonly string VVAULT7Instance2ExeConfig = "VVAULTDRService.config";
        public static readonly string VVAULT7Instance2BackupExeConfig = "VVAULTDRBackupService.config";

        public static readonly string Instance1DBData = "VVAULTData";
        public static readonly string Instance1BackupDBData = "BACKUPData";
        public static readonly string Instance2DBData = "DRData";
        public static readonly string Instance2BackupDBData = "DRBackupData";
        
        public static readonly string Version = "9.1.0";//2024/03/01 VVAULTの最新バージョン番号
        public static readonly string VersionFileName = "version.conf";
        // 2024/03/04 ポート番号：VVAULT9のデータベースのポート番号計算方式に従う
        public static readonly int PORT_SEARTCH_FROM_INSTANCE1 = 10100;
        /// <summary>
        /// The start values are 100 apart, from 10100 to 10400, and all four share the upper bound
        /// PORT_SEARTCH_TO.
        /// </summary>
        public static readonly int PORT_SEARTCH_FROM__INSTANCE1BK = 10200;
        public static readonly int PORT_SEARTCH_FROM__INSTANCE2 = 10300;
        public static readonly int PORT_SEARTCH_FROM__INSTANCE2BK = 10400;
        public static readonly int PORT_SEARTCH_TO = 20000;
        public static readonly string SUPER_USER = "vvaultadmin";
        public static readonly string UserName = "VVAULTUser";
        public static readonly string UserPass = "<PASSWORD>";
    }
}

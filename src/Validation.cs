/*
 * Validation gathers the pre-upgrade facts shown to the operator: install path, which of the four
 * database slots are enabled, content counts, data folder sizes, login check and service states.
 * Initialize must run first, because it builds the shared info, user and features that every other
 * public method reads. Each method logs a failure and rethrows it as a MessageException with its
 * own four-digit code. The code lets callers tell the failure points apart.
 */
using DBUpgrader.Internal;
using log4net;
using System;
using System.Collections.Generic;

namespace DBUpgrader
{
    public class Validation
    {
        private readonly ILog logger;
        /// <summary>
        /// Stays null until Initialize runs; GetVVAULTInstallPath catches the resulting error as
        /// code 0006, but the other methods would fail outside their handlers or with a generic
        /// code.
        /// </summary>
        private CommonInfo info;
        private VVAULTUser user;// データベースにアクセスするユーザー
        /// <summary>
        /// One entry per enabled slot, looked up by Operation in GetContentCount and GetDBDataSize.
        /// </summary>
        private List<FeatureInfo> features;

        public Validation()
        {
            logger = Log.GetLogger(Constants.LogFilePath);
        }

        public void Initialize()
        {
            // The install check runs before the service query, and either one failing throws
            // before user and features are set.
            info = new CommonInfo(verifyInstalledVVAULT7_16_0(), getServiceStatus());
            user = new VVAULTUser();
            features = new List<FeatureInfo>();
            // The instance 1 entry is added without checking slot 0 and is the only entry given
            // the user object; the others get null.
            features.Add(new FeatureInfo(
                info.InstallPath,
                Constants.VVAULT7Instance1ExeConfig,
                Constants.Instance1DBData,
                Constants.Instance1DBName,
                Constants.SERVICE_ID_INSTANCE1_DB,
                "DriveServiceSettings",
                Operation.Instance1,
                user
                ));

            // Slots 1 to 3 are added only when their validity equals OperationStatus.Available.
            if (info.DBServiceValidity[1] == (int)OperationStatus.Available)
            {
                features.Add(new FeatureInfo(
                info.InstallPath,
                Constants.VVAULT7Instance1BackupExeConfig,
                Constants.Instance1BackupDBData,
                Constants.Instance1BKDBName,
                Constants.SERVICE_ID_INSTANCE1_BACKUP_DB,
                "BackUpServiceSettings",
                Operation.Instance1BackUp,
                null
                ));
            }
            if (info.DBServiceValidity[2] == (int)OperationStatus.Available)
            {
                features.Add(new FeatureInfo(
                info.InstallPath,
                Constants.VVAULT7Instance2ExeConfig,
                Constants.Instance2DBData,
                Constants.Instance2DBName,
                Constants.SERVICE_ID_INSTANCE2_DB,
                "DriveServiceSettings",
                Operation.Instance2,
                null
                ));
            }
            if (info.DBServiceValidity[3] == (int)OperationStatus.Available)
            {
                features.Add(new FeatureInfo(
                info.InstallPath,
                Constants.VVAULT7Instance2BackupExeConfig,
                Constants.Instance2BackupDBData,
                Constants.Instance2BKDBName,
                Constants.SERVICE_ID_INSTANCE2_BACKUP_DB,
                "BackUpServiceSettings",
                Operation.Instance2BackUp,
                null
                ));
            }
        }

        private string verifyInstalledVVAULT7_16_0()
        {
            string path = "";
            try
            {
                path = ConfigurationUtil.GetInstalledPath(Constants.APPLICATION_NAME, Constants.VVAULT7_VERSION);
                // A null or empty path is turned into the not-found exception, which the matching
                // catch below logs and rethrows unchanged, keeping code 0000.
                if (string.IsNullOrEmpty(path))
                {
                    throw new VVAULTNotFoundException("0000", "VVAULTがインストールされていません。");
                }
            }
            catch (InvalidVersionException e)
            {
                logger.Error(e.Message, e);
                throw new MessageException("0001", e.Message);
            }
            catch (VVAULTNotFoundException e)
            {
                logger.Error(e.Message, e);
                throw;
            }
            catch (Exception e)
            {
                var message = "VVAULTがインストールされているか確認する際、エラーになりました。";
                logger.Error(message, e);
                throw new MessageException("0002", message);
            }
            return path;
        }
        private int[] getServiceStatus()
        {
            try
            {
                // The returned array is stored as DBServiceValidity and indexed 0 to 3 throughout
                // this class.
                return ConfigurationUtil.GetServiceStartMode();
            }
            catch (Exception e)
            {
                logger.Error(e.Message, e);
                throw new MessageException("0003", "VVAULTのサービスステータス取得の際、エラーになりました。");
            }
        }
        public int[] GetDBServiceValidity()
        {
            return info.DBServiceValidity;
        }
        /// <summary>
        /// Returns one formatted count per slot; disabled slots get an empty string. For each
        /// enabled slot it sets the database password and starts that slot's database service, then
        /// runs the query through a DataUpgrader.
        /// </summary>
        public string[] GetContentCount()
        {
            // reltuples is PostgreSQL's stored row estimate for the table, so the result is
            // approximate and cheap to read rather than an exact COUNT.
            string sqlGetContentCount = "SELECT CAST(reltuples AS bigint) FROM pg_class WHERE relname='fs_content'";
            string[] counts = new string[4];
            int[] serviceValidity = info.DBServiceValidity;
            for (int i = 0; i < serviceValidity.Length; i++)
            {
                // Slot i is paired with the Operation whose numeric value is i + 1.
                Operation op = (Operation)(i + 1);
                try
                {
                    if (serviceValidity[i] == (int)OperationStatus.Available)
                    {
                        var feature = features.Find(x => x.Operation == op);
                        var dataUpgrader = new Internal.DataUpgrader();
                        dataUpgrader.InstallPath = info.InstallPath;
                        dataUpgrader.ServerName = Constants.ServerName;

                        // Must happen before execQuery so the query can authenticate to the
                        // database.
                        user.SetPGPASSWORD();// データべースにアクセスするため
                        ConfigurationUtil.StartService(feature.DBServiceName);// データベースサービスを起動する

                        dataUpgrader.UserName = user.UserName;
                        dataUpgrader.UserPass = user.UserPass;
                        dataUpgrader.Port = feature.DBPort;
                        dataUpgrader.DBDataPath = feature.DataPath;
                        dataUpgrader.DBName = feature.DBName;

                        string countString = dataUpgrader.execQuery(sqlGetContentCount);
                        // The format adds thousands separators, for example "1234567" becomes
                        // "1,234,567"; text that is not a number makes long.Parse throw, which
                        // ends as code 0004.
                        counts[i] = string.Format("{0:#,0}", long.Parse(countString));
                    }
                    else
                    {
                        counts[i] = "";
                    }
                    logger.Info("コンテンツ数:" + counts[i]);
                }
                catch (ServiceNotStartedException e)
                {
                    logger.Error(e.Message, e);
                    throw new MessageException("0007", e.Message);
                }
                catch (Exception e)
                {
                    logger.Error(e.Message, e);
                    var message = String.Format("{0}のコンテンツ数取得の際、エラーになりました。", op);
                    throw new MessageException("0004", message);
                }
            }
            return counts;
        }

        public string[] GetDBDataSize()
        {
            string[] dbSizes = new string[4];
            int[] serviceValidity = info.DBServiceValidity;
            for (int i = 0; i < serviceValidity.Length; i++)
            {
                Operation op = (Operation)(i + 1);
                try
                {
                    if (serviceValidity[i] == (int)OperationStatus.Available)
                    {
                        var feature = features.Find(x => x.Operation == op);
                        // Sizes the slot's data folder and formats it with GetFormatSizeString;
                        // disabled slots give "".
                        long dsz = ConfigurationUtil.GetDirectorySize(new System.IO.DirectoryInfo(feature.DataPath));
                        dbSizes[i] = ConfigurationUtil.GetFormatSizeString(dsz);
                    }
                    else
                    {
                        dbSizes[i] = "";
                    }
                    logger.Info("データサイズ:" + dbSizes[i]);
                }
                catch (Exception e)
                {
                    logger.Error(e.Message, e);
                    var message = string.Format("{0}のDBサイズ取得の際、エラーになりました。", op);
                    throw new MessageException("0005", message);
                }
            }
            return dbSizes;
        }
        /// <summary>
        /// The try only matters when Initialize has not run, since reading InstallPath from null
        /// info throws and becomes code 0006.
        /// </summary>
        public string GetVVAULTInstallPath()
        {
            try
            {
                return info.InstallPath;
            }
            catch (Exception e)
            {
                logger.Error(e.Message, e);
                string message = "VVAULTのインストールパス取得の際、エラーになりました。";
                throw new MessageException("0006", message);
            }
        }
        /// <summary>
        /// Passes silently on success. A missing user gives code 0010, a rejected login gives 0008,
        /// and any other error while checking gives 0009.
        /// </summary>
        public void LoginVVAULTUser()
        {
            bool logined = false;
            try
            {
                if (ConfigurationUtil.isUserExist(user.UserName))
                {
                    logined = ConfigurationUtil.LoginCheck(user.UserName, user.UserPass);
                    if (!logined)
                    {
                        var message = string.Format("{0}でログインする際、エラーになりました。詳細はマニュアルを参照してください。", user.UserName);
                        logger.Error(message);
                        // Thrown inside the try so the catch below turns it into code 0008.
                        throw new CanNotLoginException(message);
                    }
                }
                else
                {
                    string message = string.Format("{0}が存在しません。詳細はマニュアルを参照してください。", user.UserName);
                    throw new UserNotFoundException(message);
                }
            }
            catch (CanNotLoginException e)
            {
                logger.Error(e.Message, e);
                throw new MessageException("0008", e.Message);
            }
            catch (UserNotFoundException e)
            {
                logger.Error(e.Message, e);
                throw new MessageException("0010", e.Message);
            }
            catch (Exception e)
            {
                var message = string.Format("{0}でログインする際、エラーになりました。詳細はマニュアルを参照してください。", user.UserName);
                logger.Error(e.Message, e);
                throw new MessageException("0009", message);
            }
        }
        /// <summary>
        /// Disabled slots are reported as ServiceStatus.Disabled without querying the service. An
        /// ArgumentException from the status query gives code 0011 with its own message; other
        /// errors give 0012.
        /// </summary>
        public int[] GetAllDBServiceStatus()
        {
            int[] serviceStatus = new int[4];
            int[] serviceValidity = info.DBServiceValidity;
            try
            {
                serviceStatus[0] = serviceValidity[0] == (int)OperationStatus.Available ? (int)ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_INSTANCE1_DB) : (int)ServiceStatus.Disabled;
                serviceStatus[1] = serviceValidity[1] == (int)OperationStatus.Available ? (int)ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_INSTANCE1_BACKUP_DB) : (int)ServiceStatus.Disabled;
                serviceStatus[2] = serviceValidity[2] == (int)OperationStatus.Available ? (int)ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_INSTANCE2_DB) : (int)ServiceStatus.Disabled;
                serviceStatus[3] = serviceValidity[3] == (int)OperationStatus.Available ? (int)ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_INSTANCE2_BACKUP_DB) : (int)ServiceStatus.Disabled;
            }
            catch (ArgumentException e)
            {
                logger.Error(e.Message, e);
                throw new MessageException("0011", e.Message);
            }
            catch (Exception e)
            {
                logger.Error(e.Message, e);
                var message = "サービスのステータス取得の際、エラーになりました。";
                throw new MessageException("0012", message);
            }
            return serviceStatus;
        }

        /// <summary>
        /// Same pattern as GetAllDBServiceStatus, but for the main services; codes 0013 and 0014.
        /// </summary>
        public int[] GetAllServiceStatus()
        {
            int[] serviceStatus = new int[4];
            int[] serviceValidity = info.DBServiceValidity;
            try
            {
                serviceStatus[0] = serviceValidity[0] == (int)OperationStatus.Available ? (int)ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_INSTANCE1_MAIN) : (int)ServiceStatus.Disabled;
                serviceStatus[1] = serviceValidity[1] == (int)OperationStatus.Available ? (int)ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_INSTANCE1_BACKUP_MAIN) : (int)ServiceStatus.Disabled;
                serviceStatus[2] = serviceValidity[2] == (int)OperationStatus.Available ? (int)ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_INSTANCE2_MAIN) : (int)ServiceStatus.Disabled;
                serviceStatus[3] = serviceValidity[3] == (int)OperationStatus.Available ? (int)ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_INSTANCE2_BACKUP_MAIN) : (int)ServiceStatus.Disabled;
            }
            catch (ArgumentException e)
            {
                logger.Error(e.Message, e);
                throw new MessageException("0013", e.Message);
            }
            catch (Exception e)
            {
                logger.Error(e.Message, e);
                var message = "サービスのステータスの取得の際、エラーになりました。";
                throw new MessageException("0014", message);
            }
            return serviceStatus;
        }

        /// <summary>
        /// The disabled check runs first, so a disabled web service returns Disabled without a
        /// status query; errors give 0015 or 0016.
        /// </summary>
        public int GetWebServiceStatus()
        {
            try
            {
                if (ConfigurationUtil.IsDisabledService(Constants.SERVICE_ID_WEB_CONSOLE))
                {
                    return (int)ServiceStatus.Disabled;
                }
                return (int)ConfigurationUtil.GetServiceStatus(Constants.SERVICE_ID_WEB_CONSOLE);
            }
            catch (ArgumentException e)
            {
                logger.Error(e.Message, e);
                throw new MessageException("0015", e.Message);
            }
            catch (Exception e)
            {
                logger.Error(e.Message, e);
                var message = "サービスのステータスの取得の際、エラーになりました。";
                throw new MessageException("0016", message);
            }
        }
    }
}

/*
 * Upgrades up to four PostgreSQL database instances (Instance1, Instance1BackUp, Instance2,
 * Instance2BackUp) by building new clusters in new data folders and running the upgrade from the
 * old folders into them. SetUpgradeFolder records each target root and appends its Operation to
 * `features`. BeforePgUpgrade reads the old install path, then for every listed Operation it picks
 * a free port and parses that instance's old XML config for port, credentials and data root, and
 * finally creates the empty clusters. CheckPgUpgrade and PgUpgrade configure a data upgrader that
 * pairs the old and new paths and ports. AfterPgUpgrade then runs SQL steps, each inside a
 * start/stop of the new server, copies the conf folder and switches the services. All paths, ports
 * and credentials live only in this object's properties, so these calls must run in that order on
 * the same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using DBUpgrader.Internal;


namespace DBUpgrader
{
    /// <summary>
    /// DBアップグレード処理を提供するクラス
    /// </summary>
    public abstract class AbstUpgrader
    {
        /// <summary>
        /// Protected so that subclasses write to the same log as the steps in this class.
        /// </summary>
        protected log4net.ILog logger;

        /// <summary>
        /// Passed as ExecUserName to each data upgrader that this class configures, both the ones
        /// from getDataUpgrader and the ones used for permissions.
        /// </summary>
        protected abstract string execUserName { get; }

        /// <summary>
        /// Called again for each cluster install, for the permission step and for each
        /// CheckPgUpgrade or PgUpgrade call; every caller sets only the properties its own step
        /// needs on the returned object.
        /// </summary>
        protected abstract AbstDataUpgrader getDataUpgrader();

        /// <summary>
        /// Run per instance as the last step of AfterPgUpgrade, after the conf copy and the service
        /// changes.
        /// </summary>
        protected abstract void removeSecureAccessAuthority(Operation op);

        /// <summary>
        /// Targets in the order SetUpgradeFolder was called; BeforePgUpgrade, StopService and
        /// DeleteDataFolders all walk this list in that order. An Operation registered twice
        /// appears twice and is processed twice.
        /// </summary>
        protected List<Operation> features = new List<Operation>();

        /// <summary>
        /// Passed by ref to ConfigurationUtil.GetFreePorts on every port search, so whatever that
        /// method records in it carries over from one instance's search to the next.
        /// </summary>
        private List<int> definedPortList = new List<int>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstUpgrader" /> class.
        /// </summary>
        public AbstUpgrader()
        {
            // Set in the constructor, so it is available to every method, including the catch
            // blocks of the public entry points.
            logger = Log.GetLogger(Constants.LogFilePath);
        }

        /// <summary>
        /// VVAULT7のインストールフォルダーを取得/設定。
        /// </summary>
        protected string vvault7InstallPath { get; set; }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているDBデータルート格納先を取得/設定。
        /// </summary>
        private string vvault7Instance1DBDataRootPath { get; set; }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているDBデータ格納先を取得。
        /// </summary>
        private string vvault7Instance1DBDataPath
        {
            // The old roots used here are set only by the readVVAULT7*Settings methods; reading
            // these derived paths before then passes null to Path.Combine, which throws
            // ArgumentNullException.
            get
            {
                // For example, an old root of D:\db gives Path.Combine("D:\db",
                // Constants.Instance1DBData), which is the old cluster folder that setPgUpgrade
                // hands over as VVAULT7DBDataPath.
                return Path.Combine(vvault7Instance1DBDataRootPath, Constants.Instance1DBData);
            }
        }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているDBバックアップデータルート格納先を取得/設定。
        /// </summary>
        private string vvault7Instance1BackupDBDataRootPath { get; set; }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているDBバックアップデータ格納先を取得。
        /// </summary>
        private string vvault7Instance1BackupDBDataPath
        {
            get
            {
                // The backup instance keeps its cluster under a separate root read from its own
                // config, with its own folder-name constant.
                return Path.Combine(vvault7Instance1BackupDBDataRootPath, Constants.Instance1BackupDBData);
            }
        }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているバックアップサーバのDBデータルート格納先を取得/設定。
        /// </summary>
        private string vvault7Instance2DBDataRootPath { get; set; }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているバックアップサーバのDBデータ格納先を取得。
        /// </summary>
        private string vvault7Instance2DBDataPath
        {
            get
            {
                // Same pattern for Instance2: the root comes from readVVAULT7Instance2Settings.
                return Path.Combine(vvault7Instance2DBDataRootPath, Constants.Instance2DBData);
            }
        }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているバックアップサーバのDBバックアップデータルート格納先を取得/設定。
        /// </summary>
        private string vvault7Instance2BackupDBDataRootPath { get; set; }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているバックアップサーバのDBバックアップデータ格納先を取得。
        /// </summary>
        private string vvault7Instance2BackupDBDataPath
        {
            get
            {
                // Same pattern for the Instance2 backup; the root comes from
                // readVVAULT7Instance2BackupSettings.
                return Path.Combine(vvault7Instance2BackupDBDataRootPath, Constants.Instance2BackupDBData);
            }
        }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているDBデータ格納先→Confフォルダパスを取得。
        /// </summary>
        private string vvault7Instance1DBDataConfPath
        {
            // The conf folder is a sibling of the data folder under the same root, not a child of
            // it. These old conf paths are the sources that copyConf copies from.
            get
            {
                // Example: root D:\db gives D:\db plus Constants.BACKUP_CONF_DIRECTORY_NAME, next
                // to D:\db plus Constants.Instance1DBData.
                return Path.Combine(vvault7Instance1DBDataRootPath, Constants.BACKUP_CONF_DIRECTORY_NAME);
            }
        }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているバックアップDBデータ格納先→Confフォルダパスを取得。
        /// </summary>
        private string vvault7Instance1BackupDBDataConfPath
        {
            get
            {
                return Path.Combine(vvault7Instance1BackupDBDataRootPath, Constants.BACKUP_CONF_DIRECTORY_NAME);
            }
        }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているDBデータ格納先→Confフォルダパスを取得。
        /// </summary>
        private string vvault7Instance2DBDataConfPath
        {
            get
            {
                return Path.Combine(vvault7Instance2DBDataRootPath, Constants.BACKUP_CONF_DIRECTORY_NAME);
            }
        }

        /// <summary>
        /// VVAULT7のインスタンスに設定されているバックアップDBデータ格納先→Confフォルダパスを取得。
        /// </summary>
        private string vvault7Instance2BackupDBDataConfPath
        {
            get
            {
                return Path.Combine(vvault7Instance2BackupDBDataRootPath, Constants.BACKUP_CONF_DIRECTORY_NAME);
            }
        }

        /// <summary>
        /// VVAULT7インスタンスの設定ファイル格納先を取得。
        /// </summary>
        private string vvault7Instance1ExeConfigPath
        {
            // These config paths depend on vvault7InstallPath, which BeforePgUpgrade sets before
            // it calls readSetting. Before that they throw from Path.Combine on null.
            get
            {
                // Each instance type has its own config file under the old install folder; the
                // four readers each load one of these four paths.
                return Path.Combine(vvault7InstallPath, Constants.VVAULT7Instance1ExeConfig);
            }
        }

        /// <summary>
        /// VVAULT7インスタンスの設定ファイル格納先を取得。
        /// </summary>
        private string vvault7Instance1BackupExeConfigPath
        {
            get
            {
                return Path.Combine(vvault7InstallPath, Constants.VVAULT7Instance1BackupExeConfig);
            }
        }

        /// <summary>
        /// VVAULT7インスタンスの設定ファイル格納先を取得。
        /// </summary>
        private string vvault7Instance2ExeConfigPath
        {
            get
            {
                return Path.Combine(vvault7InstallPath, Constants.VVAULT7Instance2ExeConfig);
            }
        }

        /// <summary>
        /// VVAULT7インスタンスの設定ファイル格納先を取得。
        /// </summary>
        private string vvault7Instance2BackupExeConfigPath
        {
            get
            {
                return Path.Combine(vvault7InstallPath, Constants.VVAULT7Instance2BackupExeConfig);
            }
        }


        /// <summary>
        /// VVAULT7のインスタンス1→DBポートを取得/設定。
        /// </summary>
        private string vvault7Instance1DBPort { get; set; }

        /// <summary>
        /// VVAULT7のインスタンス1→バックアップDBポートを取得/設定。
        /// </summary>
        private string vvault7Instance1BackupDBPort { get; set; }

        /// <summary>
        /// VVAULT7のインスタンス2→DBポートを取得/設定。
        /// </summary>
        private string vvault7Instance2DBPort { get; set; }

        /// <summary>
        /// VVAULT7のインスタンス2→バックアップDBポートを取得/設定。
        /// </summary>
        private string vvault7Instance2BackupDBPort { get; set; }

        /// <summary>
        /// VVAULT7のDBへの接続ユーザ名を取得/設定。
        /// </summary>
        protected string vvault7UserName { get; set; }

        /// <summary>
        /// VVAULT7のDBへの接続パスワードを取得/設定。
        /// </summary>
        protected string vvault7UserPass { get; set; }

        /// <summary>
        /// DBアップグレーダーのインストールフォルダーを取得/設定。
        /// </summary>
        protected string dbUpgraderInstallPath { get; set; }

        /// <summary>
        /// その後、使用するDBデータルート格納先フォルダを取得/設定します。
        /// </summary>
        private string instance1DBDataRootPath { get; set; }

        /// <summary>
        /// その後、使用するDBデータ格納先を取得/設定します。
        /// </summary>
        protected string Instance1DBDataPath
        {
            // The new roots are set only by SetUpgradeFolder. These derived paths throw
            // ArgumentNullException for any Operation that was never registered.
            get
            {
                // This is the folder where installDB creates the new cluster, where the upgrade
                // writes, whose server is started and stopped after the upgrade, and which
                // DeleteDataFolders removes.
                return Path.Combine(instance1DBDataRootPath, Constants.Instance1DBData);
            }
        }

        /// <summary>
        /// その後、使用するDBバックアップデータルート格納先フォルダを取得/設定。
        /// </summary>
        private string instance1BackupRootPath { get; set; }

        /// <summary>
        /// その後、使用するDBバックアップデータ格納先を取得/設定します。
        /// </summary>
        protected string Instance1BackupDBDataPath
        {
            get
            {
                // The backup counterpart; it is protected like the other three so that subclasses
                // can reach the new cluster folders.
                return Path.Combine(instance1BackupRootPath, Constants.Instance1BackupDBData);
            }
        }

        /// <summary>
        /// その後、使用するDBデータルート格納先フォルダを取得/設定します。
        /// </summary>
        private string instance2DBDataRootPath { get; set; }

        /// <summary>
        /// その後、使用するDBデータ格納先を取得/設定します。
        /// </summary>
        protected string Instance2DBDataPath
        {
            get
            {
                return Path.Combine(instance2DBDataRootPath, Constants.Instance2DBData);
            }
        }

        /// <summary>
        /// その後、使用するDBバックアップデータルート格納先フォルダを取得/設定。
        /// </summary>
        private string instance2BackupRootPath { get; set; }

        /// <summary>
        /// その後、使用するDBバックアップデータ格納先を取得/設定します。
        /// </summary>
        protected string Instance2BackupDBDataPath
        {
            get
            {
                return Path.Combine(instance2BackupRootPath, Constants.Instance2BackupDBData);
            }
        }

        /// <summary>
        /// その後、使用するDBデータ格納先→Conf格納先を取得/設定します。
        /// </summary>
        private string Instance1DBDataConfPath
        {
            // These new conf paths are the copyConf destinations. They sit under the new root
            // beside the new cluster folder, mirroring the old layout.
            get
            {
                // resetDBVersionFile writes into this folder after the copy, so
                // Constants.VersionFileName ends up alongside the copied conf files.
                return Path.Combine(instance1DBDataRootPath, Constants.BACKUP_CONF_DIRECTORY_NAME);
            }
        }

        /// <summary>
        /// その後、使用するDBバックアップデータ格納先→Conf格納先を取得/設定します。
        /// </summary>
        private string Instance1BackupDBDataConfPath
        {
            get
            {
                return Path.Combine(instance1BackupRootPath, Constants.BACKUP_CONF_DIRECTORY_NAME);
            }
        }

        /// <summary>
        /// その後、使用するDBデータ格納先→Conf格納先を取得/設定します。
        /// </summary>
        private string Instance2DBDataConfPath
        {
            get
            {
                return Path.Combine(instance2DBDataRootPath, Constants.BACKUP_CONF_DIRECTORY_NAME);
            }
        }

        /// <summary>
        /// その後、使用するDBバックアップデータ格納先→Conf格納先を取得/設定。
        /// </summary>
        private string Instance2BackupDBDataConfPath
        {
            get
            {
                return Path.Combine(instance2BackupRootPath, Constants.BACKUP_CONF_DIRECTORY_NAME);
            }
        }


        /// <summary>
        /// その後、使用するポート番号を取得/設定。
        /// </summary>
        private string instance1DBPort { get; set; }

        /// <summary>
        /// その後、使用するポート番号を取得/設定。
        /// </summary>
        private string instance1BackupDBPort { get; set; }

        /// <summary>
        /// その後、使用するポート番号を取得/設定。
        /// </summary>
        private string instance2DBPort { get; set; }

        /// <summary>
        /// その後、使用するポート番号を取得/設定。
        /// </summary>
        private string instance2BackupDBPort { get; set; }

        /// <summary>
        /// 指定したオペレーションにアップグレード対象のDBフォルダーを設定。
        /// </summary>
        /// <param name="op">DBインスタンス</param>
        /// <param name="path">DBフォルダー</param>
        /// <exception cref="MessageException">引数で指定したオペレーションが不正な値</exception>
        public void SetUpgradeFolder(Operation op, string path)
        {
            try
            {
                // Only the four instance values are accepted. The path is stored as given without
                // checks, so a null or bad path surfaces later when Path.Combine or file
                // operations use it.
                switch (op)
                {
                    case Operation.Instance1:
                        instance1DBDataRootPath = path;
                        features.Add(Operation.Instance1);
                        break;
                    case Operation.Instance1BackUp:
                        instance1BackupRootPath = path;
                        features.Add(Operation.Instance1BackUp);
                        break;
                    case Operation.Instance2:
                        instance2DBDataRootPath = path;
                        features.Add(Operation.Instance2);
                        break;
                    case Operation.Instance2BackUp:
                        instance2BackupRootPath = path;
                        features.Add(Operation.Instance2BackUp);
                        break;
                    default:
                        // This MessageException is caught by the first handler below, logged, and
                        // rethrown unchanged with code 1005.
                        throw new MessageException("1005", "インスタンス番号が不正です。");
                }
            }
            catch (MessageException mse)
            {
                logger.Error(mse.Message, mse);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its details and replaced by code 1006; the
                // caller sees only the fixed message.
                string errMessage = "移行先のDBフォルダを設定する際、エラーになりました。";
                logger.Error(errMessage, ex);
                throw new MessageException("1006", errMessage);
            }
        }

        /// <summary>
        /// 指定したポートの下限と上限の間にあるすべての未使用かつ存在しないポート番号のうちの上位からn個分を返します。
        /// </summary>
        /// <param name="from">指定範囲</param>
        /// <param name="to">指定範囲</param>
        /// <param name="n">取得個数</param>
        /// <returns>空きポートの配列</returns>
        private int[] getFreePorts(int from, int to, int n)
        {
            try
            {
                // Returns up to n free ports between from and to. Every caller asks for one and
                // reads element [0], so an empty result fails in setPort with an index error.
                return ConfigurationUtil.GetFreePorts(Constants.ServerName, from, to, n, ref definedPortList);
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message, ex);
                // The original exception survives only in the log. BeforePgUpgrade turns this into
                // MessageException 1004.
                throw new Exception("空きポートの取得に失敗しました。");
            }
        }

        /// <summary>
        /// PostgreSQLバージョンアップ前の準備
        /// </summary>
        /// <param name="dbUpgraderPath">DB アップグレーダインストール先</param>
        /// <exception cref="MessageException">
        /// 入力元DBバージョンが不正な値
        /// 入力先DBバージョンが不正な値
        /// その他、アップグレード準備で予期しないエラー</exception>
        public void BeforePgUpgrade(string dbUpgraderPath)
        {

            try
            {
                // Stored first because installDB and the permission step pass it to every data
                // upgrader they build.
                dbUpgraderInstallPath = dbUpgraderPath;
                // The old install folder is needed before the loop, because readSetting builds
                // each config path from it.
                vvault7InstallPath = ConfigurationUtil.GetInstalledPath(Constants.APPLICATION_NAME, Constants.VVAULT7_VERSION);

                // First pass: a port and the old settings for every instance. Each iteration
                // overwrites the shared vvault7UserName and vvault7UserPass if its config has
                // them, so later steps use whichever config was read last.
                foreach (Operation cur in features)
                {
                    setPort(cur);
                    readSetting(cur);
                }

                // Runs once between the two passes, after all settings are read and before any
                // cluster exists; it also runs when `features` is empty.
                setAccessAuthorityVVAULT9PgFolder();

                foreach (Operation cur in features)
                {
                    // Second pass: a new cluster is created for every instance, using the port and
                    // new path set above.
                    installDB(cur);
                }


            }
            catch (InvalidVersionException ive)
            {
                // Only version errors keep their message, as code 1003. Everything else, including
                // ArgumentException, becomes 1004 with a fixed message.
                logger.Error(ive.Message, ive);
                throw new MessageException("1003", ive.Message);
            }
            catch (Exception ex)
            {
                string errMessage = "アップグレード準備で予期しないエラーが発生しました。";
                logger.Error(errMessage, ex);
                throw new MessageException("1004", errMessage);
            }
        }

        /// <summary>
        /// Each instance searches from its own lower bound up to the shared
        /// Constants.PORT_SEARTCH_TO and takes the first port returned. The port is stored as a
        /// string because the data upgraders take string ports.
        /// </summary>
        protected void setPort(Operation op)
        {
            switch (op)
            {
                case Operation.Instance1:
                    instance1DBPort = getFreePorts(Constants.PORT_SEARTCH_FROM_INSTANCE1, Constants.PORT_SEARTCH_TO, 1)[0].ToString();
                    break;
                case Operation.Instance1BackUp:
                    instance1BackupDBPort = getFreePorts(Constants.PORT_SEARTCH_FROM__INSTANCE1BK, Constants.PORT_SEARTCH_TO, 1)[0].ToString();
                    break;
                case Operation.Instance2:
                    instance2DBPort = getFreePorts(Constants.PORT_SEARTCH_FROM__INSTANCE2, Constants.PORT_SEARTCH_TO, 1)[0].ToString();
                    break;
                case Operation.Instance2BackUp:
                    instance2BackupDBPort = getFreePorts(Constants.PORT_SEARTCH_FROM__INSTANCE2BK, Constants.PORT_SEARTCH_TO, 1)[0].ToString();
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }

        }
        /// <summary>
        /// 指定したオペレーションに設定されているインスタンスの設定を読み込む
        /// </summary>
        /// <param name="op"></param>
        /// <exception cref="ArgumentException">指定した引数が不正</exception>
        protected void readSetting(Operation op)
        {
            // Dispatches to the reader that fills the old port and data root for this instance;
            // all four readers also write the shared credential properties.
            switch (op)
            {
                case Operation.Instance1:
                    readVVAULT7Instance1Settings();
                    break;
                case Operation.Instance1BackUp:
                    readVVAULT7Instance1BackupSettings();
                    break;
                case Operation.Instance2:
                    readVVAULT7Instance2Settings();
                    break;
                case Operation.Instance2BackUp:
                    readVVAULT7Instance2BackupSettings();
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
        }

        /// <summary>
        /// 指定されたオペレーションに対してアップグレードの為に未使用なDBデータを作る。
        /// </summary>
        /// <param name="op">オペレーション</param>
        /// <exception cref="ArgumentException">指定した引数が不正</exception>
        protected void installDB(Operation op)
        {
            // Configures a fresh data upgrader with the credentials read from the old config, so
            // the new cluster is created for the same user the old one used.
            AbstDataUpgrader dataUpgrader = getDataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = vvault7UserName;
            dataUpgrader.UserPass = vvault7UserPass;
            dataUpgrader.ServerName = Constants.ServerName;
            dataUpgrader.ExecUserName = execUserName;

            // Each branch pairs a new port from setPort with the matching new data folder; a
            // mismatch here would create a cluster on another instance's port.
            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.Port = instance1DBPort;
                    dataUpgrader.DBDataPath = Instance1DBDataPath;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.Port = instance1BackupDBPort;
                    dataUpgrader.DBDataPath = Instance1BackupDBDataPath;
                    break;
                case Operation.Instance2:
                    dataUpgrader.Port = instance2DBPort;
                    dataUpgrader.DBDataPath = Instance2DBDataPath;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.Port = instance2BackupDBPort;
                    dataUpgrader.DBDataPath = Instance2BackupDBDataPath;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }

            dataUpgrader.InstallDB();
        }

        /// <summary>
        /// DBデータ格納先にconfフォルダをコピーします
        /// </summary>
        /// <param name="op">指定するオペレーション</param>
        /// <exception cref="ArgumentException">指定した引数が不正</exception>
        private void copyConf(Operation op)
        {
            // Recursively copies the old conf folder into the new root, then overwrites the
            // version file in the copy so it carries Constants.Version and not the old value.
            switch (op)
            {
                case Operation.Instance1:
                    directoryCopy(vvault7Instance1DBDataConfPath, Instance1DBDataConfPath, true);
                    resetDBVersionFile(Instance1DBDataConfPath);
                    break;
                case Operation.Instance1BackUp:
                    directoryCopy(vvault7Instance1BackupDBDataConfPath, Instance1BackupDBDataConfPath, true);
                    resetDBVersionFile(Instance1BackupDBDataConfPath);
                    break;
                case Operation.Instance2:
                    directoryCopy(vvault7Instance2DBDataConfPath, Instance2DBDataConfPath, true);
                    resetDBVersionFile(Instance2DBDataConfPath);
                    break;
                case Operation.Instance2BackUp:
                    directoryCopy(vvault7Instance2BackupDBDataConfPath, Instance2BackupDBDataConfPath, true);
                    resetDBVersionFile(Instance2BackupDBDataConfPath);
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
        }

        private void resetDBVersionFile(string parentPath)
        {
            try
            {
                // The file is opened with append set to false and its length is set to 0, so
                // whatever was copied from the old conf folder is fully replaced by
                // Constants.Version.
                using (StreamWriter sw = new StreamWriter(Path.Combine(parentPath, Constants.VersionFileName), false))
                {
                    sw.BaseStream.SetLength(0);
                    sw.Write(Constants.Version);
                }

                logger.InfoFormat("バージョンファイルを保存しました Version[{0}]", Constants.Version);
            }
            catch (System.Exception e)
            {
                logger.Error("バージョンファイルの作成に失敗しました。", e);
                // Unlike the config readers, this keeps the original exception as the inner
                // exception.
                throw new ApplicationException("バージョンファイルの作成に失敗しました。", e);
            }
        }

        /// <summary>
        /// DBデータ格納先にconfフォルダをコピーします
        /// </summary>
        /// <param name="sourceDirName">コピー元ディレクトリパス</param>
        /// <param name="destDirName">コピー先ディレクトリパス</param>
        /// <param name="copySubDirs">再帰的にサブディレクトリをコピーするかどうかを設定["True":再帰的にコピー, "False":再帰的にコピーしません]</param>
        /// <exception cref="DirectoryNotFoundException">指定したコピー元ディレクトリが見つからない場合にスローされます。</exception>
        private void directoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // A missing source throws DirectoryNotFoundException, which aborts AfterPgUpgrade with
            // MessageException 1010.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("コピー元フォルダは存在しないか見つかりません: " + sourceDirName);
            }

            // The subdirectory list is read before any copying, and it is used only when
            // copySubDirs is true.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                // CreateDirectory also creates any missing parent folders of the destination.
                Directory.CreateDirectory(destDirName);
            }
            // Get the file contents of the directory to copy.
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                // Create the path to the new copy of the file.
                string temppath = Path.Combine(destDirName, file.Name);
                // Overwrite is false, so a file that already exists in the destination (for
                // example after an earlier partial run) throws IOException and stops the copy.
                file.CopyTo(temppath, false);
            }

            // If copySubDirs is true, copy the subdirectories.
            if (copySubDirs)
            {

                // Recurses with the same flag, so with true the whole tree is copied depth first.
                foreach (DirectoryInfo subdir in dirs)
                {
                    // Create the subdirectory.
                    string temppath = Path.Combine(destDirName, subdir.Name);

                    // Copy the subdirectories.
                    directoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Postgresユーザー配下にある、DB格納用の全フォルダへｆullバーミッションをかけます。
        /// その理由は、VVAULT9をインストールした後、postgresユーザーがPath.Combine()で作成します。作成された親パスはftp/www等のユーザに移管できないため、
        /// 移管途中で作られたフォルダはアクセスできない現象が起きています。そのため、親フォルダアドミンにて作成して、アクセス権限を付加します。
        /// </summary>
        protected void setAccessAuthorityVVAULT9PgFolder()
        {

            // Only the install path and the executing user are set; the permission step needs no
            // instance, port or credentials.
            AbstDataUpgrader dataUpgrader = getDataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.ExecUserName = execUserName;

            dataUpgrader.SetFullPermissionsPgFolder();
        }

        /// <summary>
        /// PostgreSQLのアップグレード診断
        /// </summary>
        /// <param name="op">指定するオペレーション</param> 
        /// <exception cref="MessageException">
        /// アップグレード診断中で予期しないエラー</exception>
        /// <exception cref="ArgumentException">指定した引数が不正</exception>
        public void CheckPgUpgrade(Operation op)
        {

            try
            {
                // Creates the per-instance log folder before the check, since setPgUpgrade points
                // LogFolderPath at it.
                logger.InfoFormat("{0}のDBアップグレード診断を開始....", op.ToString());
                createWorkDirectory(op);

                AbstDataUpgrader dataUpgrader = setPgUpgrade(op);
                dataUpgrader.CheckPgUpgrade();
                logger.InfoFormat("{0}のDBアップグレード診断を完了....", op.ToString());
            }
            catch (Exception ex)
            {
                // Every failure, including an invalid op, leaves as MessageException 1008 with
                // only the instance name in the message.
                string errMessage = string.Format("{0}の診断で予期しないエラーが発生しました。", op.ToString());
                logger.Error(errMessage, ex);
                throw new MessageException("1008", errMessage);
            }
        }

        /// <summary>
        /// PostgreSQLのアップグレード
        /// </summary>
        /// <param name="op"></param>
        /// <exception cref="ArgumentException">指定した引数が不正</exception>
        /// <exception cref="MessageException">アップグレード中で予期しないエラー</exception>
        public void PgUpgrade(Operation op)
        {
            try
            {
                // Creates no log folder itself; createWorkDirectory runs only in CheckPgUpgrade.
                logger.InfoFormat("{0}のDBアップグレードを開始....", op.ToString());
                AbstDataUpgrader dataUpgrader = setPgUpgrade(op);
                dataUpgrader.PgUpgrade();
                logger.InfoFormat("{0}のDBアップグレードを完了....", op.ToString());
            }
            catch (Exception ex)
            {
                // All failures become MessageException 1009; the cause is only in the log.
                string errMessage = string.Format("{0}のアップグレードで予期しないエラーが発生しました。サポートにお問い合わせください。", op.ToString());
                logger.Error(errMessage, ex);
                throw new MessageException("1009", errMessage);
            }
        }

        /// <summary>
        /// Shared by the check and the upgrade, so both run with the same old and new settings. It
        /// needs BeforePgUpgrade to have run on this object, because the old paths, ports and
        /// credentials exist only in memory.
        /// </summary>
        protected AbstDataUpgrader setPgUpgrade(Operation op)
        {

            AbstDataUpgrader dataUpgrader = getDataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.VVAULT7InstallPath = vvault7InstallPath;
            dataUpgrader.UserName = vvault7UserName;
            dataUpgrader.UserPass = vvault7UserPass;
            dataUpgrader.ServerName = Constants.ServerName;
            dataUpgrader.ExecUserName = execUserName;

            // Each branch pairs the old cluster path and old port (OldPort, from the old config)
            // with the new cluster path and the free port picked by setPort, plus the database
            // name and log folder for that instance.
            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.DBDataPath = Instance1DBDataPath;
                    dataUpgrader.VVAULT7DBDataPath = vvault7Instance1DBDataPath;
                    dataUpgrader.LogFolderPath = Constants.LogInstance1Path;
                    dataUpgrader.OldPort = vvault7Instance1DBPort;
                    dataUpgrader.Port = instance1DBPort;
                    dataUpgrader.DBName = Constants.Instance1DBName;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.DBDataPath = Instance1BackupDBDataPath;
                    dataUpgrader.VVAULT7DBDataPath = vvault7Instance1BackupDBDataPath;
                    dataUpgrader.LogFolderPath = Constants.LogInstance1BackUpPath;
                    dataUpgrader.OldPort = vvault7Instance1BackupDBPort;
                    dataUpgrader.Port = instance1BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance1BKDBName;
                    break;
                case Operation.Instance2:
                    dataUpgrader.DBDataPath = Instance2DBDataPath;
                    dataUpgrader.VVAULT7DBDataPath = vvault7Instance2DBDataPath;
                    dataUpgrader.LogFolderPath = Constants.LogInstance2Path;
                    dataUpgrader.OldPort = vvault7Instance2DBPort;
                    dataUpgrader.Port = instance2DBPort;
                    dataUpgrader.DBName = Constants.Instance2DBName;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.DBDataPath = Instance2BackupDBDataPath;
                    dataUpgrader.VVAULT7DBDataPath = vvault7Instance2BackupDBDataPath;
                    dataUpgrader.LogFolderPath = Constants.LogInstance2BackUpPath;
                    dataUpgrader.OldPort = vvault7Instance2BackupDBPort;
                    dataUpgrader.Port = instance2BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance2BKDBName;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
            return dataUpgrader;
        }

        /// <summary>
        /// 必要なフォルダをアップグレーダ中に用いる予定があるため、前もって作成しておく
        /// </summary>
        /// <param name="op">指定するオペレーション</param> 
        /// <exception cref="ArgumentException">指定した引数が不正</exception>
        protected void createWorkDirectory(Operation op)
        {
            // Creates the log folder for one instance only when it is missing, so repeated checks
            // reuse it.
            switch (op)
            {
                case Operation.Instance1:
                    if (!Directory.Exists(Constants.LogInstance1Path))
                    {
                        Directory.CreateDirectory(Constants.LogInstance1Path);
                    }
                    break;
                case Operation.Instance1BackUp:
                    if (!Directory.Exists(Constants.LogInstance1BackUpPath))
                    {
                        Directory.CreateDirectory(Constants.LogInstance1BackUpPath);
                    }
                    break;
                case Operation.Instance2:
                    if (!Directory.Exists(Constants.LogInstance2Path))
                    {
                        Directory.CreateDirectory(Constants.LogInstance2Path);
                    }
                    break;
                case Operation.Instance2BackUp:
                    if (!Directory.Exists(Constants.LogInstance2BackUpPath))
                    {
                        Directory.CreateDirectory(Constants.LogInstance2BackUpPath);
                    }
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
        }

        /// <summary>
        /// VVAULT7インスタンスの設定ファイルを読み込んでDBの情報を保持する
        /// </summary>
        private void readVVAULT7Instance1Settings()
        {
            try
            {
                // Parses the old Instance1 config: it checks the root element, splits the
                // connection string into key/value pairs, then reads DB_DATA_ROOT_PATH.
                logger.InfoFormat("仮想ドライブのアプリケーション構成ファイル（{0}）を読み込みます。", vvault7Instance1ExeConfigPath);
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.Load(vvault7Instance1ExeConfigPath);

                // Instance1 and Instance2 configs must have the root element DriveServiceSettings;
                // the backup configs use BackUpServiceSettings.
                if (!xmlDoc.DocumentElement.Name.Equals("DriveServiceSettings"))
                {
                    throw new ArgumentException("このファイルはアプリケーション設定ファイルではありません。");
                }

                System.Xml.XmlNode conStrNode = xmlDoc.SelectSingleNode("/DriveServiceSettings/connectionStrings");
                // Items are split on ';' and then on the first '=' only, so a value containing '='
                // stays whole. Keys are trimmed and lowercased, so "Port = 5433; User Id = u"
                // yields port "5433" and user name "u". Unknown keys and empty items fall to the
                // default branch.
                foreach (var conStrItem in conStrNode.InnerText.Split(';'))
                {
                    // An item named port, user id or password with no '=' has no element [1]; that
                    // throws, and the catch below reports it.
                    string[] kvpair = conStrItem.Split('=', 2);
                    switch (kvpair[0].Trim().ToLower())
                    {
                        case "port":
                            vvault7Instance1DBPort = kvpair[1].Trim();
                            logger.InfoFormat("DBポートを読み込みました:{0}", vvault7Instance1DBPort);
                            break;
                        case "user id":
                            vvault7UserName = kvpair[1].Trim();
                            logger.InfoFormat("アカウント名を読み込みました:{0}", vvault7UserName);
                            break;
                        case "password":
                            vvault7UserPass = kvpair[1].Trim();
                            logger.InfoFormat("パスワードを読み込みました。");
                            break;
                        default:
                            break;
                    }
                }

                System.Xml.XmlNode dataRootPathNode = xmlDoc.SelectSingleNode("/DriveServiceSettings/DB_DATA_ROOT_PATH");
                // SelectSingleNode returns null when the element is missing, so InnerText throws
                // here and the catch converts it. The root is stored as raw text, without
                // trimming.
                vvault7Instance1DBDataRootPath = dataRootPathNode.InnerText;
                logger.InfoFormat("DBデータ保存先のルートパスを読み込みました:{0}", vvault7Instance1DBDataRootPath);
                logger.InfoFormat("仮想ドライブのアプリケーション構成ファイル（{0}）を読み込みました。", vvault7Instance1ExeConfigPath);
            }
            catch (Exception ex)
            {
                logger.Error("設定ファイルの読み込みに失敗しました", ex);
                // The original exception is logged but not attached; callers see only
                // ApplicationException, and BeforePgUpgrade turns that into code 1004.
                throw new ApplicationException("設定ファイルの読み込みに失敗しました。");
            }
        }
        /// <summary>
        /// VVAULT7インスタンスの設定ファイルを読み込んでDBの情報を保持する
        /// </summary>
        private void readVVAULT7Instance1BackupSettings()
        {
            try
            {
                // Same parsing as the Instance1 reader, but the root element is
                // BackUpServiceSettings and the port goes into vvault7Instance1BackupDBPort.
                logger.InfoFormat("バックアップのアプリケーション構成ファイル（{0}）を読み込みます。", vvault7Instance1BackupExeConfigPath);
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.Load(vvault7Instance1BackupExeConfigPath);

                if (!xmlDoc.DocumentElement.Name.Equals("BackUpServiceSettings"))
                {
                    throw new ArgumentException("このファイルはアプリケーション設定ファイルではありません。");
                }

                System.Xml.XmlNode conStrNode = xmlDoc.SelectSingleNode("/BackUpServiceSettings/connectionStrings");
                foreach (var conStrItem in conStrNode.InnerText.Split(';'))
                {
                    string[] kvpair = conStrItem.Split('=', 2);
                    switch (kvpair[0].Trim().ToLower())
                    {
                        case "port":
                            vvault7Instance1BackupDBPort = kvpair[1].Trim();
                            logger.InfoFormat("DBポートを読み込みました:{0}", vvault7Instance1BackupDBPort);
                            break;
                        case "user id":
                            vvault7UserName = kvpair[1].Trim();
                            logger.InfoFormat("アカウント名を読み込みました:{0}", vvault7UserName);
                            break;
                        case "password":
                            vvault7UserPass = kvpair[1].Trim();
                            logger.InfoFormat("パスワードを読み込みました。");
                            break;
                        default:
                            break;
                    }
                }

                System.Xml.XmlNode dataRootPathNode = xmlDoc.SelectSingleNode("/BackUpServiceSettings/DB_DATA_ROOT_PATH");
                vvault7Instance1BackupDBDataRootPath = dataRootPathNode.InnerText;
                logger.InfoFormat("DBデータ保存先のルートパスを読み込みました:{0}", vvault7Instance1BackupDBDataRootPath);
                logger.InfoFormat("バックアップのアプリケーション構成ファイル（{0}）を読み込みました。", vvault7Instance1BackupExeConfigPath);
            }
            catch (Exception ex)
            {
                logger.Error("設定ファイルの読み込みに失敗しました", ex);
                throw new ApplicationException("設定ファイルの読み込みに失敗しました。");
            }
        }


        /// <summary>
        /// VVAULT7インスタンスの設定ファイルを読み込んでDBの情報を保持する
        /// </summary>
        private void readVVAULT7Instance2Settings()
        {
            try
            {
                // Same parsing as the Instance1 reader with the DriveServiceSettings root; the
                // port and data root go into the Instance2 properties.
                logger.InfoFormat("バックアップサーバのアプリケーション構成ファイル（{0}）を読み込みます。", vvault7Instance2ExeConfigPath);
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.Load(vvault7Instance2ExeConfigPath);

                if (!xmlDoc.DocumentElement.Name.Equals("DriveServiceSettings"))
                {
                    throw new ArgumentException("このファイルはアプリケーション設定ファイルではありません。");
                }

                System.Xml.XmlNode conStrNode = xmlDoc.SelectSingleNode("/DriveServiceSettings/connectionStrings");
                foreach (var conStrItem in conStrNode.InnerText.Split(';'))
                {
                    string[] kvpair = conStrItem.Split('=', 2);
                    switch (kvpair[0].Trim().ToLower())
                    {
                        case "port":
                            vvault7Instance2DBPort = kvpair[1].Trim();
                            logger.InfoFormat("DBポートを読み込みました:{0}", vvault7Instance2DBPort);
                            break;
                        case "user id":
                            vvault7UserName = kvpair[1].Trim();
                            logger.InfoFormat("アカウント名を読み込みました:{0}", vvault7UserName);
                            break;
                        case "password":
                            vvault7UserPass = kvpair[1].Trim();
                            logger.InfoFormat("パスワードを読み込みました。");
                            break;
                        default:
                            break;
                    }
                }

                System.Xml.XmlNode dataRootPathNode = xmlDoc.SelectSingleNode("/DriveServiceSettings/DB_DATA_ROOT_PATH");
                vvault7Instance2DBDataRootPath = dataRootPathNode.InnerText;
                logger.InfoFormat("DBデータ保存先のルートパスを読み込みました:{0}", vvault7Instance2DBDataRootPath);
                logger.InfoFormat("バックアップサーバのアプリケーション構成ファイル（{0})を読み込みました。", vvault7Instance2ExeConfigPath);
            }
            catch (Exception ex)
            {
                logger.Error("設定ファイルの読み込みに失敗しました", ex);
                throw new ApplicationException("設定ファイルの読み込みに失敗しました。");
            }
        }

        /// <summary>
        /// VVAULT7インスタンスの設定ファイルを読み込んでDBの情報を保持する
        /// </summary>
        private void readVVAULT7Instance2BackupSettings()
        {
            try
            {
                // Same parsing as the other backup reader; the results go into the Instance2
                // backup properties.
                logger.InfoFormat("バックアップサーバ用ライブバックアップのアプリケーション構成ファイル（{0}）を読み込みます。", vvault7Instance2BackupExeConfigPath);
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.Load(vvault7Instance2BackupExeConfigPath);

                if (!xmlDoc.DocumentElement.Name.Equals("BackUpServiceSettings"))
                {
                    throw new ArgumentException("このファイルはアプリケーション設定ファイルではありません。");
                }

                System.Xml.XmlNode conStrNode = xmlDoc.SelectSingleNode("/BackUpServiceSettings/connectionStrings");
                foreach (var conStrItem in conStrNode.InnerText.Split(';'))
                {
                    string[] kvpair = conStrItem.Split('=', 2);
                    switch (kvpair[0].Trim().ToLower())
                    {
                        case "port":
                            vvault7Instance2BackupDBPort = kvpair[1].Trim();
                            logger.InfoFormat("DBポートを読み込みました。:{0}", vvault7Instance2BackupDBPort);
                            break;
                        case "user id":
                            vvault7UserName = kvpair[1].Trim();
                            logger.InfoFormat("アカウント名を読み込みました:{0}", vvault7UserName);
                            break;
                        case "password":
                            vvault7UserPass = kvpair[1].Trim();
                            logger.InfoFormat("パスワードを読み込みました。");
                            break;
                        default:
                            break;
                    }
                }

                System.Xml.XmlNode dataRootPathNode = xmlDoc.SelectSingleNode("/BackUpServiceSettings/DB_DATA_ROOT_PATH");
                vvault7Instance2BackupDBDataRootPath = dataRootPathNode.InnerText;
                logger.InfoFormat("DBデータ保存先のルートパスを読み込みました。:{0}", vvault7Instance2BackupDBDataRootPath);
                logger.InfoFormat("バックアップサーバ用ライブバックアップのアプリケーション構成ファイル（{0}）を読み込みました。", vvault7Instance2BackupExeConfigPath);
            }
            catch (Exception ex)
            {
                logger.Error("設定ファイルの読み込みに失敗しました。", ex);
                throw new ApplicationException("設定ファイルの読み込みに失敗しました。");
            }
        }

        /// <summary>
        /// PostgreSQLサーバのステータスを取得する
        /// </summary>
        /// <returns>PostgreSQLが起動している「true」　起動されていない「false」</returns>
        /// <exception cref="ArgumentException">指定した引数が不正</exception>
        private bool statusPostgreSQLServer(Operation op, string userName)
        {
            // Builds a DataUpgrader directly instead of calling getDataUpgrader. Only the install
            // path, user and new data folder are set, so the status refers to the new cluster, not
            // the old one.
            DataUpgrader dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = userName;

            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.DBDataPath = Instance1DBDataPath;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.DBDataPath = Instance1BackupDBDataPath;
                    break;
                case Operation.Instance2:
                    dataUpgrader.DBDataPath = Instance2DBDataPath;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.DBDataPath = Instance2BackupDBDataPath;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }

            return dataUpgrader.StatusPostgreSQLServer();
        }

        /// <summary>
        /// PostgreSQLサーバを起動する（起動済みの場合は一度停止してから起動する）
        /// </summary>
        /// <exception cref="ArgumentException">指定した引数が不正</exception>
        private void startPostgreSQLServerByUser(Operation op, string userName)
        {
            // Restart semantics: a running server on this data folder is stopped through a
            // separate upgrader before this one starts it.
            DataUpgrader dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = userName;

            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.DBDataPath = Instance1DBDataPath;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.DBDataPath = Instance1BackupDBDataPath;
                    break;
                case Operation.Instance2:
                    dataUpgrader.DBDataPath = Instance2DBDataPath;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.DBDataPath = Instance2BackupDBDataPath;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }

            if (statusPostgreSQLServer(op, userName))
            {
                stopPostgreSQLServerByUser(op, userName);
            }

            dataUpgrader.StartPostgreSQLServer();
        }

        /// <summary>
        /// pg_upgradeの後、各DBが正しく起動できるように、pg_upgradeで生成された統計情報を作成する。
        /// </summary>
        /// <exception cref="Exception">PostgreSQLサーバを起動できなかった場合、処理中でエラーがあった場合</exception>
        public void AfterPgUpgrade(Operation op)
        {

            try
            {
                // Fixed order: analyze, then data and function updates, then the optional role
                // swap, then pg_hba and password settings, conf copy, service modes and finally
                // permission removal. Each database step starts and stops the new server itself.
                execAnalyzeNewCluster(op);
                updateData(op);

                // When the old login is not Constants.UserName, it is renamed to that name through
                // a temporary role. PostgreSQL will not rename the current session user or drop
                // the role of the current session, so the new role is created as the old user, the
                // rename runs as the new role, and the drop runs as the renamed user.
                if (!isVVAULTUser())
                {

                    createSuperUser(op);
                    alterRoleName(op);
                    dropSuperUser(op);
                }

                // By this point Constants.UserName exists in both branches, either from the start
                // or through the rename, so the settings update logs in with it.
                updateDBSetting(op);
                copyConf(op);

                disabledAndManualService(op);
                removeSecureAccessAuthority(op);
            }
            catch (Exception ex)
            {
                // Every failure in any step becomes code 1010; steps already completed for this
                // instance are not undone.
                string errMessage = "テーブル定義更新で予期しないエラーが発生しました。";
                logger.Error(errMessage, ex);
                throw new MessageException("1010", errMessage);
            }
        }

        /// <summary>
        /// Brackets one step with start and stop as the old user. On failure it stops the server if
        /// still running and rethrows the original exception, so no new server is left running
        /// between steps.
        /// </summary>
        private void execAnalyzeNewCluster(Operation op)
        {
            try
            {

                startPostgreSQLServerByUser(op, vvault7UserName);
                execAnalyzeNewCluster(op, vvault7UserName);
                stopPostgreSQLServerByUser(op, vvault7UserName);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                if (statusPostgreSQLServer(op, vvault7UserName))
                {
                    stopPostgreSQLServerByUser(op, vvault7UserName);
                }
                throw;
            }
        }

        private void execAnalyzeNewCluster(Operation op, string userName)
        {
            // Only the new data folder and new port are set; the analyze runs against the new
            // cluster.
            DataUpgrader dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = userName;

            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.DBDataPath = Instance1DBDataPath;
                    dataUpgrader.Port = instance1DBPort;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.DBDataPath = Instance1BackupDBDataPath;
                    dataUpgrader.Port = instance1BackupDBPort;
                    break;
                case Operation.Instance2:
                    dataUpgrader.DBDataPath = Instance2DBDataPath;
                    dataUpgrader.Port = instance2DBPort;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.DBDataPath = Instance2BackupDBDataPath;
                    dataUpgrader.Port = instance2BackupDBPort;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
            dataUpgrader.ExecAnalyzeNewCluster();
        }

        /// <summary>
        /// PostgreSQLサーバが起動している場合は、終了する
        /// </summary>
        /// <exception cref="ArgumentException">入力したインスタンス番号が不正</exception>
        private void stopPostgreSQLServerByUser(Operation op, string userName)
        {
            DataUpgrader dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = userName;

            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.DBDataPath = Instance1DBDataPath;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.DBDataPath = Instance1BackupDBDataPath;
                    break;
                case Operation.Instance2:
                    dataUpgrader.DBDataPath = Instance2DBDataPath;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.DBDataPath = Instance2BackupDBDataPath;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
            // Calling this on a stopped server does nothing.
            if (!statusPostgreSQLServer(op, userName))
            {
                return;
            }

            dataUpgrader.StopPostgreSQLServer();
        }

        /// <summary>
        /// Same start, run, stop bracket as the analyze step, run as the old user.
        /// </summary>
        private void updateData(Operation op)
        {
            try
            {

                startPostgreSQLServerByUser(op, vvault7UserName);
                updateData(op, vvault7UserName);
                stopPostgreSQLServerByUser(op, vvault7UserName);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                if (statusPostgreSQLServer(op, vvault7UserName))
                {
                    stopPostgreSQLServerByUser(op, vvault7UserName);
                }
                throw;
            }
        }

        /// <summary>
        /// アップグレード後にDBを使用するために必要なDB更新スクリプトを実行する
        /// </summary>
        /// <param name="op">更新対象のインスタンス</param>
        /// <param name="userName">DBユーザー</param>
        /// <exception cref="ArgumentException"></exception>
        private void updateData(Operation op, string userName)
        {
            // Connects with vvault7UserName and vvault7UserPass to the new port and database name
            // of the instance.
            DataUpgrader dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = vvault7UserName;
            dataUpgrader.UserPass = vvault7UserPass;
            dataUpgrader.ServerName = Constants.ServerName;

            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.Port = instance1DBPort;
                    dataUpgrader.DBName = Constants.Instance1DBName;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.Port = instance1BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance1BKDBName;
                    break;
                case Operation.Instance2:
                    dataUpgrader.Port = instance2DBPort;
                    dataUpgrader.DBName = Constants.Instance2DBName;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.Port = instance2BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance2BKDBName;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }

            // ExecSQL takes an array of statements. Here plpgsql is created only if absent, then
            // the citext resource is split on ';' into single statements.
            dataUpgrader.ExecSQL(new string[] { "CREATE EXTENSION IF NOT EXISTS plpgsql" });
            dataUpgrader.ExecSQL(Properties.Resources.citext.Split(';'));
            // 古い関数が存在している場合は削除
            dataUpgrader.ExecSQL(new string[] { $@"drop function arc_path_resolve (contentId character, adate timestamp, fullPath text)" });
            dataUpgrader.ExecSQL(new string[] { $@"drop function get_arc_ver_content (rootid character, parentid character, fromdate timestamp, todate timestamp, path text)" });

            //ファンクション更新
            dataUpgrader.ExecSQL(new string[] { Properties.Resources.VVAULT_updateFunction_arc_path_resolve } );
            dataUpgrader.ExecSQL(new string[] { Properties.Resources.VVAULT_updateFunction_get_arc_ver_content });

            // The update script is split on ';' like the citext script, so it can hold no
            // statement with a semicolon inside it.
            dataUpgrader.ExecSQL(Properties.Resources.VVAULT_update_9_1_0.Split(';'));
            // Runs last, so the indexes are rebuilt after all schema and data updates. The
            // database name comes from the switch above.
            dataUpgrader.ExecSQL(new string[] { $@"REINDEX DATABASE \""{dataUpgrader.DBName}\""" });
        }

        /// <summary>
        /// アクセスしているユーザが VVAULTUser かを返す。
        /// </summary>
        /// <returns></returns>
        private bool isVVAULTUser()
        {
            // Compares case-sensitively. If no config supplied a user id, vvault7UserName is null
            // and this throws, which AfterPgUpgrade reports as 1010.
            return vvault7UserName.Equals(Constants.UserName);
        }

        private void updateDBSetting(Operation op)
        {
            try
            {
                // Unlike the other brackets, this starts, updates and stops as Constants.UserName,
                // the role that the swap guarantees.
                startPostgreSQLServerByUser(op, Constants.UserName);
                updateDBSetting(op, Constants.UserName);
                stopPostgreSQLServerByUser(op, Constants.UserName);
            }
            catch (Exception ex)
            {
                string errMessage = "pg_hba.confとパスワードの更新時に予期しないエラーは発生しました。";
                logger.Error(errMessage, ex);
                if (statusPostgreSQLServer(op, Constants.UserName))
                {
                    stopPostgreSQLServerByUser(op, Constants.UserName);
                }
                throw;
            }
        }

        /// <summary>
        /// アップグレード後のDB設定（pg_hba.confとパスワード）を更新する
        /// </summary>
        /// <param name="op"></param>
        /// <param name="userName"></param>
        private void updateDBSetting(Operation op, string userName)
        {
            // Logs in with the Constants user and password instead of the credentials read from
            // the old config; besides the port and database name it needs the data folder, which
            // holds pg_hba.conf.
            DataUpgrader dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = userName;
            dataUpgrader.UserPass = Constants.UserPass;
            dataUpgrader.ServerName = Constants.ServerName;

            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.Port = instance1DBPort;
                    dataUpgrader.DBName = Constants.Instance1DBName;
                    dataUpgrader.DBDataPath = Instance1DBDataPath;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.Port = instance1BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance1BKDBName;
                    dataUpgrader.DBDataPath = Instance1BackupDBDataPath;
                    break;
                case Operation.Instance2:
                    dataUpgrader.Port = instance2DBPort;
                    dataUpgrader.DBName = Constants.Instance2DBName;
                    dataUpgrader.DBDataPath = Instance2DBDataPath;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.Port = instance2BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance2BKDBName;
                    dataUpgrader.DBDataPath = Instance2BackupDBDataPath;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }


            dataUpgrader.UpdateDBSetting();
        }

        /// <summary>
        /// スーパーユーザ「VVAULTUserBK」を追加する
        /// </summary>
        /// <param name="op"></param>
        private void createSuperUser(Operation op)
        {
            try
            {
                // Start, create, stop as the old user, who must be able to create a superuser.
                startPostgreSQLServerByUser(op, vvault7UserName);
                createRoleByUser(op, vvault7UserName);
                stopPostgreSQLServerByUser(op, vvault7UserName);
            }
            catch (Exception ex)
            {
                string errMessage = "スーパーユーザを追加時に予期しないエラーは発生しました。";
                logger.Error(errMessage, ex);
                if (statusPostgreSQLServer(op, vvault7UserName))
                {
                    stopPostgreSQLServerByUser(op, vvault7UserName);
                }
                throw;
            }
        }

        /// <summary>
        /// スーパーユーザー「VVAULTUserBK」を追加する
        /// </summary>
        /// <param name="op"></param>
        /// <param name="userName"></param>
        private void createRoleByUser(Operation op, string userName)
        {
            DataUpgrader dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = userName;
            dataUpgrader.UserPass = vvault7UserPass;
            dataUpgrader.ServerName = Constants.ServerName;

            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.Port = instance1DBPort;
                    dataUpgrader.DBName = Constants.Instance1DBName;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.Port = instance1BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance1BKDBName;
                    break;
                case Operation.Instance2:
                    dataUpgrader.Port = instance2DBPort;
                    dataUpgrader.DBName = Constants.Instance2DBName;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.Port = instance2BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance2BKDBName;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
            // CREATE ROLE fails if Constants.SUPER_USER already exists, for example after an
            // earlier run that stopped before dropSuperUser; that error ends AfterPgUpgrade with
            // 1010.
            dataUpgrader.ExecSQL(new string[] { "CREATE ROLE " + Constants.SUPER_USER + " WITH CREATEROLE LOGIN SUPERUSER" });
        }

        /// <summary>
        /// スーパーユーザーのユーザー名を変更する
        /// </summary>
        /// <param name="op"></param>
        private void alterRoleName(Operation op)
        {
            try
            {
                // The server is started and the rename runs while logged in as the temporary
                // superuser, since the role being renamed cannot be the session user.
                startPostgreSQLServerByUser(op, Constants.SUPER_USER);
                alterNameVVAULTUser(op, Constants.SUPER_USER);
                stopPostgreSQLServerByUser(op, Constants.SUPER_USER);
            }
            catch (Exception ex)
            {
                string errMessage = "ユーザー名をVVAULTUserに変更時に予期しないエラーは発生しました。";
                logger.Error(errMessage, ex);
                if (statusPostgreSQLServer(op, Constants.SUPER_USER))
                {
                    stopPostgreSQLServerByUser(op, Constants.SUPER_USER);
                }
                throw;
            }
        }

        /// <summary>
        /// スーパーユーザーの名前をVVAULTUserに変更する
        /// </summary>
        private void alterNameVVAULTUser(Operation op, string userName)
        {
            DataUpgrader dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = userName;
            // Uses the old password while logged in as the temporary role, and runs against the
            // new port and database name of the instance.
            dataUpgrader.UserPass = vvault7UserPass;
            dataUpgrader.ServerName = Constants.ServerName;


            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.Port = instance1DBPort;
                    dataUpgrader.DBName = Constants.Instance1DBName;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.Port = instance1BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance1BKDBName;
                    break;
                case Operation.Instance2:
                    dataUpgrader.Port = instance2DBPort;
                    dataUpgrader.DBName = Constants.Instance2DBName;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.Port = instance2BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance2BKDBName;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }

            // Renames the old login to Constants.UserName; role ownership and grants stay with the
            // renamed role.
            string sqlRoleRename = $@"ALTER ROLE """"{vvault7UserName}"""" RENAME TO """"{Constants.UserName}""""";
            dataUpgrader.ExecSQL(new string[] { sqlRoleRename });
        }

        private void dropSuperUser(Operation op)
        {
            try
            {
                // By now the renamed role exists, so it performs the drop, and the temporary role
                // is no longer the session user.
                startPostgreSQLServerByUser(op, Constants.UserName);
                dropSuperUser(op, Constants.UserName);
                stopPostgreSQLServerByUser(op, Constants.UserName);
            }
            catch (Exception ex)
            {
                string errMessage = "スーパーユーザ削除時に予期しないエラーは発生しました。";
                logger.Error(errMessage, ex);
                if (statusPostgreSQLServer(op, Constants.UserName))
                {
                    stopPostgreSQLServerByUser(op, Constants.UserName);
                }
                throw;
            }
        }

        private void dropSuperUser(Operation op, string userName)
        {
            DataUpgrader dataUpgrader = new DataUpgrader();
            dataUpgrader.InstallPath = dbUpgraderInstallPath;
            dataUpgrader.UserName = userName;
            dataUpgrader.UserPass = Constants.UserPass;
            dataUpgrader.ServerName = Constants.ServerName;

            switch (op)
            {
                case Operation.Instance1:
                    dataUpgrader.Port = instance1DBPort;
                    dataUpgrader.DBName = Constants.Instance1DBName;
                    break;
                case Operation.Instance1BackUp:
                    dataUpgrader.Port = instance1BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance1BKDBName;
                    break;
                case Operation.Instance2:
                    dataUpgrader.Port = instance2DBPort;
                    dataUpgrader.DBName = Constants.Instance2DBName;
                    break;
                case Operation.Instance2BackUp:
                    dataUpgrader.Port = instance2BackupDBPort;
                    dataUpgrader.DBName = Constants.Instance2BKDBName;
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }

            // The role name passes through ConfigurationUtil.QuoteStr, unlike the unquoted name in
            // CREATE ROLE.
            string sqlUserDrop = "DROP ROLE " + ConfigurationUtil.QuoteStr(Constants.SUPER_USER);
            dataUpgrader.ExecSQL(new string[] { sqlUserDrop });
        }

        /// <summary>
        /// インスタンス1とそのバックアップサーバ、インスタンス2とそのバックアップサーバを停止する
        /// </summary>
        /// <exception cref="MessageException">2種類の例外を発生させる
        /// 1　サービス停止を実行されてない場合の例外
        /// 2　それ以外の例外　</exception>
        public void StopService()
        {

            try
            {
                // Failures are collected and not thrown at once, so every instance and the web
                // console still get a stop attempt.
                List<string> errMessages = new List<string>();

                foreach (Operation op in features)
                {
                    switch (op)
                    {
                        case Operation.Instance1:
                            try
                            {
                                // The DB service is stopped before the main service, and both are
                                // in one try, so if the DB stop throws the main service is not
                                // attempted and one message covers the pair.
                                ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE1_DB);
                                ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE1_MAIN);
                            }
                            catch (Exception ex)
                            {
                                string errMessage = $"{Constants.SERVICE_ID_INSTANCE1_DB}もしくは、{Constants.SERVICE_ID_INSTANCE1_MAIN}のサービス停止に失敗しました。";
                                logger.Error(errMessage, ex);
                                errMessages.Add(errMessage);
                            }

                            break;
                        case Operation.Instance1BackUp:
                            try
                            {
                                ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE1_BACKUP_DB);
                                ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE1_BACKUP_MAIN);
                            }
                            catch (Exception ex)
                            {
                                string errMessage = $"{Constants.SERVICE_ID_INSTANCE1_BACKUP_DB}もしくは、{Constants.SERVICE_ID_INSTANCE1_BACKUP_MAIN}のサービス停止に失敗しました。";
                                logger.Error(errMessage, ex);
                                errMessages.Add(errMessage);
                            }
                            break;
                        case Operation.Instance2:

                            try
                            {
                                ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE2_DB);
                                ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE2_MAIN);
                            }
                            catch (Exception ex)
                            {
                                string errMessage = $"{Constants.SERVICE_ID_INSTANCE2_DB}もしくは、{Constants.SERVICE_ID_INSTANCE2_MAIN}のサービス停止に失敗しました。";
                                logger.Error(errMessage, ex);
                                errMessages.Add(errMessage);
                            }
                            break;
                        case Operation.Instance2BackUp:

                            try
                            {
                                ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE2_BACKUP_DB);
                                ConfigurationUtil.StopService(Constants.SERVICE_ID_INSTANCE2_BACKUP_MAIN);
                            }
                            catch (Exception ex)
                            {
                                string errMessage = $"{Constants.SERVICE_ID_INSTANCE2_BACKUP_DB}もしくは、{Constants.SERVICE_ID_INSTANCE2_BACKUP_MAIN}のサービス停止に失敗しました。";
                                logger.Error(errMessage, ex);
                                errMessages.Add(errMessage);
                            }
                            break;
                        default:
                            // Escapes the per-instance try and is caught below as
                            // ArgumentException, which becomes code 1001.
                            throw new ArgumentException("インスタンス番号が不正です。");
                    }

                }

                // Webコンソールサービスを停止する。
                try
                {
                    // Attempted on every call, even when `features` is empty.
                    ConfigurationUtil.StopService(Constants.SERVICE_ID_WEB_CONSOLE);
                }
                catch (Exception ex)
                {
                    string errMessage = $"{Constants.SERVICE_ID_WEB_CONSOLE}の停止に失敗しました。";
                    logger.Error(errMessage, ex);
                    errMessages.Add(errMessage);
                }

                StringBuilder sb = new StringBuilder();
                // Each message is followed by CRLF and the guidance text is appended once after
                // the last. Two failures A and B give "A\r\nB\r\n" followed by the guidance.
                if (errMessages.Count != 0)
                {
                    for (int index = 0; index < errMessages.Count; index++)
                    {
                        sb.Append(errMessages[index]);
                        sb.Append("\r\n");
                        if (index == errMessages.Count - 1)
                        {
                            sb.Append("手動でサービスを停止して再実行してください。");
                        }
                    }

                    // Thrown inside the outer try, so the MessageException handler logs it and
                    // rethrows it unchanged as code 1000.
                    throw new MessageException("1000", sb.ToString());

                }
            }
            catch (MessageException mse)
            {
                logger.Error(mse.Message, mse);
                throw;
            }
            catch (ArgumentException ae)
            {
                logger.Error(ae.Message, ae);
                throw new MessageException("1001", ae.Message);
            }
            catch (Exception ex)
            {
                string errMessage = "サービス停止時に予期しないエラーが発生しました。";
                logger.Error(errMessage, ex);
                throw new MessageException("1002", errMessage);
            }
        }

        /// <summary>
        /// DBを時動に設定して、マニュアル起動に設定して、メインのサービスをDisableにする関数
        /// </summary>
        /// <param name="op"></param>
        private void disabledAndManualService(Operation op)
        {
            // Webコンソールサービスを無効に設定する。
            ConfigurationUtil.DisableService(Constants.SERVICE_ID_WEB_CONSOLE);
            // The web console is disabled on every call, so once per instance passed through
            // AfterPgUpgrade. For the instance, the DB service is set to manual start and the main
            // service is disabled.
            switch (op)
            {
                case Operation.Instance1:
                    ConfigurationUtil.ManualService(Constants.SERVICE_ID_INSTANCE1_DB);
                    ConfigurationUtil.DisableService(Constants.SERVICE_ID_INSTANCE1_MAIN);
                    break;
                case Operation.Instance1BackUp:
                    ConfigurationUtil.ManualService(Constants.SERVICE_ID_INSTANCE1_BACKUP_DB);
                    ConfigurationUtil.DisableService(Constants.SERVICE_ID_INSTANCE1_BACKUP_MAIN);
                    break;
                case Operation.Instance2:
                    ConfigurationUtil.ManualService(Constants.SERVICE_ID_INSTANCE2_DB);
                    ConfigurationUtil.DisableService(Constants.SERVICE_ID_INSTANCE2_MAIN);
                    break;
                case Operation.Instance2BackUp:
                    ConfigurationUtil.ManualService(Constants.SERVICE_ID_INSTANCE2_BACKUP_DB);
                    ConfigurationUtil.DisableService(Constants.SERVICE_ID_INSTANCE2_BACKUP_MAIN);
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
        }
        /// <summary>
        /// utgraded_backfolderと、VVAULT9のDBを格納するフォルダを削除する
        /// </summary>
        public void DeleteDataFolders()
        {

            // Failures are logged per instance and not rethrown, so one failed delete does not
            // stop the others and the method never reports an error to the caller.
            foreach (Operation op in features)
            {
                try
                {
                    deleteFolders(op);
                }
                catch (Exception ex)
                {
                    logger.Error("アップグレード対象のデータ保存先フォルダ削除時にエラーになりました。", ex);
                }
            }
        }

        /// <summary>
        ///インスタンス１のVVAULT9のDBを格納するフォルダ
        ///　インスタンス１のバックアップサーバーのVVAULT9のDBを格納するフォルダ
        ///　インスタンス２のVVAULT9のDBを格納するフォルダ
        ///　インスタンス2のバックアップサーバーのVVAULT9のDBを格納するフォルダ
        /// を削除する
        /// </summary>
        /// <exception cref="ArgumentException">インスタンス番号が不正な値</exception>
        private void deleteFolders(Operation op)
        {
            // Removes only the new cluster folder for the instance; the new root and the conf
            // folder copied beside the cluster stay.
            switch (op)
            {
                case Operation.Instance1:
                    delete(Instance1DBDataPath);
                    break;
                case Operation.Instance1BackUp:
                    delete(Instance1BackupDBDataPath);
                    break;
                case Operation.Instance2:
                    delete(Instance2DBDataPath);
                    break;
                case Operation.Instance2BackUp:
                    delete(Instance2BackupDBDataPath);
                    break;
                default:
                    throw new ArgumentException("インスタンス番号が不正です。");
            }
        }


        /// <summary>
        /// 指定した対象のフォルダを削除する。
        /// </summary>
        /// <param name="targetDirectoryPath">削除対象フォルダ</param>
        private void delete(string targetDirectoryPath)
        {
            // A missing folder is a no-op, so repeated cleanup does nothing further.
            if (!Directory.Exists(targetDirectoryPath))
            {
                return;
            }

            // Recursive delete of everything under the folder.
            Directory.Delete(targetDirectoryPath, true);
        }

        /// <summary>
        /// バージョンアップ前にあらかじめ停止した、logging service, backup service、DB serviceを復元する
        /// </summary>
        private void restoreServiceStatus(Dictionary<string, ServiceStatus> services)
        {
            // Disabled entries are left alone, Running entries are started and Stopped entries are
            // stopped. The loop stops at the first exception, and the caller's catch ends the
            // restore.
            foreach (KeyValuePair<string, ServiceStatus> service in services)
            {
                if (service.Value != ServiceStatus.Disabled)
                {
                    if (service.Value == ServiceStatus.Running)
                    {
                        ConfigurationUtil.StartService(service.Key, null);
                        logger.Info(service.Key + "はサービスを開始します");
                    }
                    else
                    {
                        ConfigurationUtil.StopService(service.Key);
                        logger.Info(service.Key + "はサービスを終了します");
                    }
                }
            }
        }

        /// <summary>
        /// The array must hold at least four values in the order Instance1, Instance1 backup,
        /// Instance2, Instance2 backup. A short array or unknown value throws while the dictionary
        /// is built, before any service is touched.
        /// </summary>
        public void RestoreAllDBServiceStatus(int[] serviceStatus)
        {

            try
            {
                Dictionary<string, ServiceStatus> services = new Dictionary<string, ServiceStatus>();
                services.Add(Constants.SERVICE_ID_INSTANCE1_DB, getServiceStatus(serviceStatus[0]));
                services.Add(Constants.SERVICE_ID_INSTANCE1_BACKUP_DB, getServiceStatus(serviceStatus[1]));
                services.Add(Constants.SERVICE_ID_INSTANCE2_DB, getServiceStatus(serviceStatus[2]));
                services.Add(Constants.SERVICE_ID_INSTANCE2_BACKUP_DB, getServiceStatus(serviceStatus[3]));
                restoreServiceStatus(services);
            }
            catch (ServiceNotStartedException snse)
            {
                // Neither handler rethrows, so a failed restore is visible only in the log.
                logger.Error("サービス起動時にエラーになりました。", snse);
            }
            catch (Exception ex)
            {
                logger.Error("サービス状態を復元する際にエラーになりました。", ex);
            }

        }

        /// <summary>
        /// Same layout and error handling as the DB restore, applied to the main services of the
        /// four instances.
        /// </summary>
        public void RestoreAllServiceStatus(int[] serviceStatus)
        {

            try
            {
                Dictionary<string, ServiceStatus> services = new Dictionary<string, ServiceStatus>();
                services.Add(Constants.SERVICE_ID_INSTANCE1_MAIN, getServiceStatus(serviceStatus[0]));
                services.Add(Constants.SERVICE_ID_INSTANCE1_BACKUP_MAIN, getServiceStatus(serviceStatus[1]));
                services.Add(Constants.SERVICE_ID_INSTANCE2_MAIN, getServiceStatus(serviceStatus[2]));
                services.Add(Constants.SERVICE_ID_INSTANCE2_BACKUP_MAIN, getServiceStatus(serviceStatus[3]));
                restoreServiceStatus(services);
            }
            catch (ServiceNotStartedException snse)
            {
                logger.Error("サービス起動時にエラーになりました。", snse);
            }
            catch (Exception ex)
            {
                logger.Error("サービス状態を復元する際にエラーになりました。", ex);
            }

        }

        /// <summary>
        /// Restores the web console alone from one status value; errors are only logged.
        /// </summary>
        public void RestoreWebServiceStatus(int serviceStatus)
        {

            try
            {
                Dictionary<string, ServiceStatus> services = new Dictionary<string, ServiceStatus>();
                services.Add(Constants.SERVICE_ID_WEB_CONSOLE, getServiceStatus(serviceStatus));
                restoreServiceStatus(services);
            }
            catch (ServiceNotStartedException snse)
            {
                logger.Error("サービス起動時にエラーになりました。", snse);
            }
            catch (Exception ex)
            {
                logger.Error("サービス状態を復元する際にエラーになりました。", ex);
            }

        }
        private ServiceStatus getServiceStatus(int status)
        {
            // Accepts only ints equal to the three ServiceStatus values. For example,
            // (int)ServiceStatus.Running maps back to Running, and any other number throws
            // ArgumentException.
            switch (status)
            {
                case (int)ServiceStatus.Disabled:
                    return ServiceStatus.Disabled;
                case (int)ServiceStatus.Stopped:
                    return ServiceStatus.Stopped;
                case (int)ServiceStatus.Running:
                    return ServiceStatus.Running;
                default:
                    throw new ArgumentException("ステータスが不正です。");
            }
        }

        /// <summary>
        /// スクリプトの開始ログ出力
        /// 本来ならパブリックである必要はな加瀬が、アップグレードを続けて実行することに備えて処理を外出しする。
        /// </summary>
        public void StartLog()
        {
            // Logs only; it keeps no state and has no effect on the upgrade steps.
            logger.InfoFormat("{0}を開始します", "DBアップグレード");
        }

        /// <summary>
        /// スクリプトの終了ログ出力
        /// 本来ならパブリックである必要はな加瀬が、アップグレードを続けて実行することに備えて処理を外出しする。
        /// </summary>
        public void CompleteLog()
        {
            // Logs only, like StartLog, so calling order does not matter to the rest of the class.
            logger.InfoFormat("{0}を完了しました", "DBアップグレード");
        }
    }
}

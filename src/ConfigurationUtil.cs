/*
 * Static helpers inspect and control the local Windows environment for the upgrader: WMI lookups
 * of installed products and services, starting and stopping services, changing service start
 * modes, choosing free TCP ports, measuring and formatting directory sizes, and checking local
 * accounts. The WMI-based methods all go through findManagementObject, which scans every instance
 * of a WMI class for an exact Name match; changeStartMode builds on it to invoke ChangeStartMode.
 * The class keeps no mutable state. Start and stop share one logger and the two-minute
 * serviceTimeout. LogWriteHandler has the ConsoleReadEventHandler signature, so output from
 * launched programs can be sent to the same log.
 */
using log4net;
using System.ServiceProcess;
using System.Management;
using System.Net.NetworkInformation;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using DBUpgrader.Internal;


namespace DBUpgrader
{
    /// <summary>
    /// GetServiceStartMode stores these values as plain ints, one per service.
    /// </summary>
    public enum OperationStatus
    {
        /// <summary>
        /// サーバーにインスタンスがインストールされていない
        /// </summary>
        NotInstalled = 0,
        /// <summary>
        /// サーバーにインストールされたインスタンスが利用不可能な状態
        /// </summary>
        Disabled = 1,
        /// <summary>
        /// サーバーにインストールされたインスタンスが利用可能な状態
        /// </summary>
        Available = 2
    }

    /// <summary>
    /// GetServiceStatus only ever produces Stopped or Running; any other controller state throws
    /// instead of mapping to Disabled.
    /// </summary>
    public enum ServiceStatus
    {
        Disabled = -1,
        Stopped = 0,
        Running = 1
    }

    /// <summary>
    /// 他の画面項目への操作を行うイベントのパラメータ
    /// </summary>
    public enum Operation
    {
        /// <summary>
        /// Values run 1 to 4 in the same order as the service array in GetServiceStartMode, so
        /// result index i belongs to the Operation with value i + 1.
        /// </summary>
        Instance1 = 1, 
        Instance1BackUp = 2, 
        Instance2 = 3, 
        Instance2BackUp = 4
    } 

    /// <summary>
    /// Windowsのサービス、WMI、ローカルアカウントなど、環境に関する処理を提供するクラス
    /// </summary>
    public class ConfigurationUtil
    {
        private static readonly ILog logger = Log.GetLogger(Constants.LogFilePath);

        /// <summary>
        /// サービスの開始・停止を待つ時間
        /// </summary>
        private static readonly TimeSpan serviceTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// 指定したアプリケーションのインストール先を取得する
        /// </summary>
        /// <returns>インストール先。インストールされていない場合は空文字</returns>
        /// <exception cref="InvalidVersionException">インストールされているバージョンが異なる</exception>
        public static string GetInstalledPath(string appName, string version)
        {
            // Matches the product's Name exactly, case included, through findManagementObject; an
            // unknown appName gives null rather than an exception.
            ManagementObject product = findManagementObject("Win32_Product", appName);
            if (product == null)
            {
                return "";
            }
            // Plain string equality, so "9.6.1" and "9.6.10" count as different. A wrong version
            // throws instead of returning a path, so callers can tell "not installed" (empty
            // string) apart from "installed but wrong version".
            if (!version.Equals(product["Version"]))
            {
                throw new InvalidVersionException(string.Format("{0} {1}がインストールされています。{0} {2}からのみアップグレードできます。", appName, product["Version"], version));
            }
            // Casting a null WMI property gives null here, not the empty string used for "not
            // installed".
            return (string)product["InstallLocation"];
        }

        /// <summary>
        /// 4つのDBサービスの利用可否をOperationの順に返す（OperationStatusの値）
        /// </summary>
        public static int[] GetServiceStartMode()
        {
            // The array order fixes the meaning of each index in the result.
            string[] serviceNames = {
                Constants.SERVICE_ID_INSTANCE1_DB,
                Constants.SERVICE_ID_INSTANCE1_BACKUP_DB,
                Constants.SERVICE_ID_INSTANCE2_DB,
                Constants.SERVICE_ID_INSTANCE2_BACKUP_DB
            };
            int[] validity = new int[serviceNames.Length];
            for (int i = 0; i < serviceNames.Length; i++)
            {
                // Each service name triggers a separate full enumeration of Win32_Service
                // instances.
                ManagementObject service = findManagementObject("Win32_Service", serviceNames[i]);
                if (service == null)
                {
                    validity[i] = (int)OperationStatus.NotInstalled;
                }
                else if ("Disabled".Equals(service["StartMode"]))
                {
                    // Only the literal StartMode "Disabled" counts as disabled; every other mode,
                    // such as Auto or Manual, is reported Available whether or not the service is
                    // running.
                    validity[i] = (int)OperationStatus.Disabled;
                }
                else
                {
                    validity[i] = (int)OperationStatus.Available;
                }
            }
            return validity;
        }

        /// <summary>
        /// サービスの状態を取得する
        /// </summary>
        /// <exception cref="ArgumentException">サービスが起動中でも停止中でもない</exception>
        public static ServiceStatus GetServiceStatus(string serviceName)
        {
            // Reading Status for a service name that does not exist throws
            // InvalidOperationException from ServiceController.
            using (ServiceController sc = new ServiceController(serviceName))
            {
                switch (sc.Status)
                {
                    case ServiceControllerStatus.Running:
                        return ServiceStatus.Running;
                    case ServiceControllerStatus.Stopped:
                        return ServiceStatus.Stopped;
                    // Transitional or paused states, such as StartPending, StopPending or Paused,
                    // end up here and throw.
                    default:
                        throw new ArgumentException(string.Format("{0}のサービスの状態が{1}です。", serviceName, sc.Status));
                }
            }
        }

        public static bool IsDisabledService(string serviceName)
        {
            ManagementObject service = findManagementObject("Win32_Service", serviceName);
            // Unlike changeStartMode, a missing service simply yields false.
            return service != null && "Disabled".Equals(service["StartMode"]);
        }

        public static void DisableService(string serviceName)
        {
            // Throws InvalidOperationException if the service is missing or WMI returns a non-zero
            // code.
            changeStartMode(serviceName, "Disabled");
        }

        public static void ManualService(string serviceName)
        {
            // Sets the startup type to "Manual" through the same WMI path as DisableService.
            changeStartMode(serviceName, "Manual");
        }

        /// <summary>
        /// サービスを開始して、起動するまで待つ（起動中の場合は何もしない）
        /// </summary>
        /// <exception cref="ServiceNotStartedException">サービスを開始できなかった</exception>
        public static void StartService(string serviceName, string[] args = null)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // An already running service returns without logging, and args are ignored in
                    // that case.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        return;
                    }
                    // ServiceController.Start rejects a null argument array, so null becomes an
                    // empty array.
                    sc.Start(args ?? new string[0]);
                    // If the service is not Running within two minutes, WaitForStatus throws a
                    // timeout exception, which the catch below wraps.
                    sc.WaitForStatus(ServiceControllerStatus.Running, serviceTimeout);
                    logger.InfoFormat("{0}を開始しました。", serviceName);
                }
            }
            catch (Exception e)
            {
                // The cause is logged here because the wrapping ServiceNotStartedException does
                // not carry it as an inner exception.
                logger.Error(e.Message, e);
                throw new ServiceNotStartedException(string.Format("{0}のサービスを開始できませんでした。", serviceName));
            }
        }

        /// <summary>
        /// サービスを停止して、停止するまで待つ（停止中の場合は何もしない）
        /// </summary>
        /// <exception cref="InvalidOperationException">サービスを停止できなかった</exception>
        public static void StopService(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        return;
                    }
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, serviceTimeout);
                    logger.InfoFormat("{0}を停止しました。", serviceName);
                }
            }
            catch (Exception e)
            {
                // Unlike StartService, the cause is kept as the inner exception and nothing is
                // logged here.
                throw new InvalidOperationException(string.Format("{0}のサービスを停止できませんでした。", serviceName), e);
            }
        }

        /// <summary>
        /// fromからtoまでで、TCPのリスナーが使っておらず、definedPortsにもないポートを先頭からn個返し、definedPortsに追加する
        /// </summary>
        /// <exception cref="InvalidOperationException">空きポートがn個ない</exception>
        public static int[] GetFreePorts(string serverName, int from, int to, int n, ref List<int> definedPorts)
        {
            // One snapshot of active TCP listeners is taken up front; only listening TCP ports are
            // checked. serverName appears only in the error message.
            var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            List<int> freePorts = new List<int>();
            // The range is inclusive on both ends, and the loop stops as soon as n ports are
            // found. Example: from=5432, to=5440, n=2, definedPorts=[5432], listener on 5433
            // returns [5434, 5435].
            for (int port = from; port <= to && freePorts.Count < n; port++)
            {
                if (!definedPorts.Contains(port) && !listeners.Any(l => l.Port == port))
                {
                    freePorts.Add(port);
                }
            }
            // On failure definedPorts is left untouched, because the add happens only after this
            // check.
            if (freePorts.Count < n)
            {
                throw new InvalidOperationException(string.Format("{0}の{1}から{2}までに空きポートが{3}個ありません。", serverName, from, to, n));
            }
            // Adding the chosen ports in place reserves them, so a later call with the same list
            // skips them; the example list becomes [5432, 5434, 5435].
            definedPorts.AddRange(freePorts);
            return freePorts.ToArray();
        }

        /// <summary>
        /// フォルダ配下の全ファイルのサイズ（バイト）を返す
        /// </summary>
        public static long GetDirectorySize(DirectoryInfo dir)
        {
            // Counts files in all subdirectories; an empty tree sums to 0.
            return dir.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        /// <summary>
        /// サイズを1024単位で B/KB/MB/GB/TB の文字列にする（例：1536 → 1.5 KB）
        /// </summary>
        public static string GetFormatSizeString(long size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            // Division stops at TB, so 5 × 1024^5 bytes prints as "5120 TB". Negative or sub-1024
            // sizes stay in B, e.g. -2048 gives "-2048 B".
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // The "0.#" format keeps at most one decimal, e.g. 1100 → 1.074… → "1.1 KB", and 1024
            // → "1 KB".
            return string.Format("{0:0.#} {1}", value, units[unit]);
        }

        public static bool isUserExist(string userName)
        {
            // The Machine context searches only local accounts on this computer, not a domain.
            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            using (UserPrincipal user = UserPrincipal.FindByIdentity(context, userName))
            {
                return user != null;
            }
        }

        /// <summary>
        /// Validates against the local machine's account store; a wrong password or an unknown user
        /// both return false.
        /// </summary>
        public static bool LoginCheck(string userName, string password)
        {
            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            {
                return context.ValidateCredentials(userName, password);
            }
        }

        /// <summary>
        /// 文字列をダブルクォートで囲む
        /// </summary>
        public static string QuoteStr(string str)
        {
            // Used to wrap the SQL passed to psql's -c option.
            return "\"" + str + "\"";
        }

        /// <summary>
        /// 起動したプログラムのコンソール出力をログに書く（標準出力はInfo、標準エラー出力はError）
        /// </summary>
        public static void LogWriteHandler(ApplicationLauncher proc, string message, bool isError)
        {
            // The proc parameter exists only to match ConsoleReadEventHandler and is not used.
            if (isError)
            {
                logger.Error(message);
            }
            else
            {
                logger.Info(message);
            }
        }

        /// <summary>
        /// WMIクラスのインスタンスからNameが一致するものを探す（ない場合はnull）
        /// </summary>
        private static ManagementObject findManagementObject(string className, string name)
        {
            // Returns the first match of a linear scan; the returned ManagementObject is used
            // after its ManagementClass has been disposed.
            using (ManagementClass managementClass = new ManagementClass(className))
            {
                foreach (ManagementObject managementObject in managementClass.GetInstances())
                {
                    // string.Equals(object) is ordinal and case-sensitive, and a non-string Name
                    // property never matches; a null name would throw NullReferenceException.
                    if (name.Equals(managementObject["Name"]))
                    {
                        return managementObject;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Win32_ServiceのChangeStartModeでサービスのスタートアップの種類を変更する
        /// </summary>
        private static void changeStartMode(string serviceName, string startMode)
        {
            ManagementObject service = findManagementObject("Win32_Service", serviceName);
            if (service == null)
            {
                throw new InvalidOperationException(string.Format("{0}のサービスが存在しません。", serviceName));
            }
            // WMI's ChangeStartMode takes the mode name as its only argument and returns a numeric
            // result code.
            object result = service.InvokeMethod("ChangeStartMode", new object[] { startMode });
            // Zero means success; any other code is put in the exception message in brackets.
            if (Convert.ToUInt32(result) != 0)
            {
                throw new InvalidOperationException(string.Format("{0}のスタートアップの種類を{1}に変更できませんでした。[{2}]", serviceName, startMode, result));
            }
            logger.InfoFormat("{0}のスタートアップの種類を{1}に変更しました。", serviceName, startMode);
        }
    }
}

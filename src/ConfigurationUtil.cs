using log4net;
using System.ServiceProcess;
using System.Management;
using System.Net.NetworkInformation;


namespace DBUpgrader
{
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
        Instance1 = 1, 
        Instance1BackUp = 2, 
        Instance2 = 3, 
        Instance2BackUp = 4
    } 
}

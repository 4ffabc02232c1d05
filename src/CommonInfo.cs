/*
 * Holds the VVAULT7 install folder and one OperationStatus value per DB service, set once by the
 * constructor and read-only from outside.
 */
namespace DBUpgrader
{
    /// <summary>
    /// VVAULT7のインストール先と、4つのDBインスタンスの利用可否（OperationStatusの値）
    /// </summary>
    public class CommonInfo
    {
        public CommonInfo(string installPath, int[] dbServiceValidity)
        {
            InstallPath = installPath;
            // Stores the caller's array itself, so no copy is made.
            DBServiceValidity = dbServiceValidity;
        }

        /// <summary>
        /// VVAULT7のインストールフォルダー
        /// </summary>
        public string InstallPath { get; private set; }

        /// <summary>
        /// Operationの順のDBサービスの利用可否
        /// </summary>
        public int[] DBServiceValidity { get; private set; }
    }
}

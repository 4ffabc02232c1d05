// DBUpgraderの使用例：フロントエンドと同じ順にValidationとUpgrader（--exec-userの場合はUpgraderByExecUser）を呼び出し、
// 各呼び出しの結果を表示する。
// 使い方: example <DBアップグレーダーのインストールフォルダー> <移行先フォルダー> [--exec-user]
using System;
using System.IO;
using DBUpgrader;

class Program
{
    static int Main(string[] args)
    {
        string dbUpgraderPath = args[0];
        string targetFolder = args[1];
        // args[0] and args[1] are required, and fewer than two arguments throws
        // IndexOutOfRangeException before the try. UpgraderByExecUser is chosen only when the
        // third argument is exactly "--exec-user".
        AbstUpgrader upgrader = args.Length > 2 && args[2] == "--exec-user" ? new UpgraderByExecUser() : new Upgrader();
        // These are declared outside the try so the catch can tell how far validation got.
        // dbServiceStatus stays null until the DB statuses have been read.
        int[] dbServiceStatus = null;
        int[] serviceStatus = null;
        int webServiceStatus = (int)ServiceStatus.Disabled;
        try
        {
            Validation validation = new Validation();
            validation.Initialize();
            Console.WriteLine("インストールパス: " + validation.GetVVAULTInstallPath());
            int[] validity = validation.GetDBServiceValidity();
            Console.WriteLine("DBインスタンスの利用可否: " + string.Join(", ", validity));
            Console.WriteLine("コンテンツ数: " + string.Join(", ", validation.GetContentCount()));
            Console.WriteLine("データサイズ: " + string.Join(", ", validation.GetDBDataSize()));
            validation.LoginVVAULTUser();
            Console.WriteLine("ログイン: OK");
            dbServiceStatus = validation.GetAllDBServiceStatus();
            serviceStatus = validation.GetAllServiceStatus();
            webServiceStatus = validation.GetWebServiceStatus();
            Console.WriteLine("DBサービス: " + string.Join(", ", dbServiceStatus));
            Console.WriteLine("メインサービス: " + string.Join(", ", serviceStatus));
            Console.WriteLine("Webコンソール: " + webServiceStatus);

            // Logging starts before the first step that changes anything, and CompleteLog is
            // reached only if every step succeeds.
            upgrader.StartLog();
            for (int i = 0; i < validity.Length; i++)
            {
                if (validity[i] == (int)OperationStatus.Available)
                {
                    // Element i of the validity array is taken as the Operation whose value is i +
                    // 1, so element 0 gives value 1.
                    Operation op = (Operation)(i + 1);
                    // Each available instance gets its own sub-folder of the target folder, named
                    // after the Operation.
                    upgrader.SetUpgradeFolder(op, Path.Combine(targetFolder, op.ToString()));
                    Console.WriteLine("移行先 " + op + ": " + Path.Combine(targetFolder, op.ToString()));
                }
            }
            // The order used here is the one the tests also use: set every folder, stop services,
            // then BeforePgUpgrade with the installer path, and only then the per-instance steps.
            upgrader.StopService();
            Console.WriteLine("サービス停止: OK");
            upgrader.BeforePgUpgrade(dbUpgraderPath);
            Console.WriteLine("アップグレード準備: OK");
            for (int i = 0; i < validity.Length; i++)
            {
                if (validity[i] == (int)OperationStatus.Available)
                {
                    Operation op = (Operation)(i + 1);
                    // For each instance the steps run as check, upgrade, then table update. An
                    // exception leaves the remaining instances untouched.
                    upgrader.CheckPgUpgrade(op);
                    Console.WriteLine("診断 " + op + ": OK");
                    upgrader.PgUpgrade(op);
                    Console.WriteLine("アップグレード " + op + ": OK");
                    upgrader.AfterPgUpgrade(op);
                    Console.WriteLine("テーブル定義更新 " + op + ": OK");
                }
            }
            upgrader.CompleteLog();
            Console.WriteLine("完了");
            return 0;
        }
        catch (MessageException e)
        {
            Console.WriteLine(e.Message);
            upgrader.DeleteDataFolders();
            // The new data folders are always deleted, but services are restored only when their
            // earlier statuses were read.
            if (dbServiceStatus != null)
            {
                upgrader.RestoreAllDBServiceStatus(dbServiceStatus);
                upgrader.RestoreAllServiceStatus(serviceStatus);
                upgrader.RestoreWebServiceStatus(webServiceStatus);
                Console.WriteLine("新しいデータフォルダを削除し、サービスの状態を戻しました。");
            }
            // Exit code 1 marks a handled failure, and 0 marks a full run.
            return 1;
        }
    }
}

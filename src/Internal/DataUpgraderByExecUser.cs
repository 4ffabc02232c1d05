namespace DBUpgrader.Internal
{
    /// <summary>
    /// 実行ユーザーでアップグレードする。実行ユーザーが作成したDBデータには権限を付与しない
    /// </summary>
    public class DataUpgraderByExecUser : AbstDataUpgrader
    {
    }
}

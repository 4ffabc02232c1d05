using System;

namespace DBUpgrader.Internal
{
    /// <summary>
    /// コンソール画面からの出力を受けた場合に発生させるイベント
    /// </summary>
    /// <param name="proc">受信したApplicationLauncher</param>
    /// <param name="message">受信メッセージ</param>
    /// <param name="isError">標準エラー出力受信の場合は、true.　標準出力メッセージの場合はfalse</param>
    public delegate void ConsoleReadEventHandler(ApplicationLauncher proc, String message, bool isError);
}

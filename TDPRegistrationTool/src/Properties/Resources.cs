/*
 * Japanese text used by the registration tool for registration state, message box titles and
 * service state; each property returns a fixed literal, so the text doesn't change with the UI
 * culture.
 */
namespace TDPRegistrationTool.Properties
{
    internal static class Resources
    {
        // 登録状態
        internal static string REGISTERED => "登録済み";
        internal static string NOT_REGISTERED => "未登録";
        // メッセージ ボックスの題名
        internal static string QUESTION => "確認";
        internal static string ERROR => "エラー";
        internal static string INFORMATION => "情報";
        // サービスの状態
        internal static string RUNNING => "実行中";
        internal static string STOPPED => "停止";
        internal static string PAUSED => "一時停止";
        internal static string NOT_INSTALLED => "未インストール";
    }
}

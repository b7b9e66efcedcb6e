/*
 * Turns an exception into a Japanese hint suffix, given only for UnauthorizedAccessException.
 */
using System.IO;

namespace LayerChangeUi.Services;

/// <summary>
/// File-access error messaging helpers.
/// </summary>
public static class AccessHint
{
    public const string Denied =
        " ― 書き込みを拒否されました。フォルダの権限のほか、Windows セキュリティの「制御されたフォルダー アクセス」（ランサムウェアの防止）でブロックされている可能性があります。その場合は「許可されたアプリ」に layer_change_ui.exe を追加してください。";

    /// <summary>
    /// Any other exception, or null, yields an empty string, so appending it changes nothing.
    /// </summary>
    public static string For(Exception ex) =>
        ex is UnauthorizedAccessException ? Denied : string.Empty;
}

namespace LayerChangeUi.Services;

/// <summary>
/// ファイルやフォルダへの書き込みが Windows 側で拒否されたときに足す、
/// 対処法を添えた一文。「拒否されました」だけでは原因と次の一手が分からないため、
/// 例外が UnauthorizedAccessException のときだけ文を付ける。
/// </summary>
public static class AccessHint
{
    public const string Denied =
        " ― 書き込みを拒否されました。フォルダの権限のほか、" +
        "Windows セキュリティの「制御されたフォルダー アクセス」（ランサムウェアの防止）でブロックされている可能性があります。" +
        "その場合は「許可されたアプリ」に layer_change_ui.exe を追加してください。";

    /// <summary>その例外に足す文。許可拒否が原因と分かったときだけ返る。</summary>
    public static string For(Exception ex) => ex is UnauthorizedAccessException ? Denied : string.Empty;
}

namespace AI_CRM.Core.Domain.Results;

/// <summary>
/// QRコードデコード結果
/// </summary>
public record QrCodeResult(
    /// <summary>デコードされた文字列</summary>
    string Text,
    /// <summary>画像内での位置</summary>
    BoundingBox Location);

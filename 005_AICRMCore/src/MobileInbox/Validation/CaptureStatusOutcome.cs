using AI_CRM.Core.MobileInbox.Documents;

namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>
/// CaptureStatus の OpenFor 判定結果（<see cref="HandshakeOutcome"/> と対称な分類）。
///
/// 取り込みエンジン（<see cref="IIngestSession.OpenFor"/>）の入力分類にだけ使う内部語彙で、
/// カウンタ座標ルールからは独立している。旧コードが CaptureStatus の Incomplete
/// を <see cref="JsonMalformed"/> へ潰して Rejected カウントに加算していた不整合の修正点：
/// Incomplete は「取得不完全・次でやり直し」であり異常入力ではない。
///
/// 版照合（<c>schemaVersion</c> の込み入り判定、
/// <see cref="AI_CRM.Core.MobileInbox.Sidecar.ICaptureStatusAndHandshakeReader.ReadSchemaVersion"/>）
/// はここに含まれない：それはエンジン入力にする前の別の関門である。
/// </summary>
public abstract record CaptureStatusOutcome
{
    /// <param name="Document">読み取れた指示書の正規化モデル。版照合の評価（込み入りを含む）はこの後で行う。</param>
    public sealed record Success(CaptureStatusDocument Document) : CaptureStatusOutcome;

    /// <summary>
    /// 未完了（大きさ上限超・JSON 読み取り中断）。読み取り失敗待ち経路へ送る。
    /// フィールド欠落はここではなく <see cref="Rejected"/>＋<see cref="RejectReason.RequiredFieldMissing"/>
    /// （CaptureStatus の必須欠落＝非受理）。
    /// </summary>
    public sealed record Incomplete() : CaptureStatusOutcome;

    /// <summary>
    /// 拒否。<see cref="RejectReason"/> で理由を保持する（識別子不正・必須欠落・JSON 破損など）。
    /// </summary>
    public sealed record Rejected(RejectReason Reason) : CaptureStatusOutcome;
}

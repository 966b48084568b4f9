using AI_CRM.Core.MobileInbox.Documents;

namespace AI_CRM.Core.MobileInbox.Validation;

/// <summary>
/// ハンドシェイク文書を JSON から読み取った結果。サイドカー読み取りのアダプタ
/// （<see cref="AI_CRM.Core.MobileInbox.Sidecar.ICaptureStatusAndHandshakeReader.ReadHandshake"/>）も、
/// ネット上の JSON 文字列から直接判定する
/// （<see cref="BindingVerifier.VerifySuccess"/> の旧オーバーロード）も
/// こちらを使う。medias 開封結果 <see cref="MediaManifestOutcome"/>
/// と対称な「<see cref="Incomplete"/> / <see cref="Rejected"/>＋<see cref="RejectReason"/>」を持つ。
/// </summary>
public abstract record HandshakeOutcome
{
    /// <param name="Document">読み取れた正規化モデル。</param>
    public sealed record Success(HandshakeDocument Document) : HandshakeOutcome;

    /// <summary>
    /// 未完了（大きさ上限超・JSON 読み取り中断）。読み取り失敗待ち経路へ送る。
    /// フィールド欠落はここではなく <see cref="Rejected"/>＋<see cref="RejectReason.RequiredFieldMissing"/>。
    /// </summary>
    public sealed record Incomplete() : HandshakeOutcome;

    /// <summary>
    /// 拒否。<see cref="RejectReason"/> で理由を保持する
    /// （識別子不正・必須欠落・JSON 破損・番兵など。分類は呼び出し側）。
    /// </summary>
    public sealed record Rejected(RejectReason Reason) : HandshakeOutcome;
}

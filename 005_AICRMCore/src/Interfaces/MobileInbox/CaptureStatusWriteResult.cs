namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>status file への書き込み結果。</summary>
public enum CaptureStatusWriteResult
{
    /// <summary>書けた。</summary>
    Written,
    /// <summary>ファイルがない。</summary>
    NotFound,
    /// <summary>書き込みを断った（ID 不一致・版違い・端末側の状態など）。</summary>
    EditRejected,
    /// <summary>書いた内容を読み戻せなかった。</summary>
    VerificationFailed,
    /// <summary>今の中身が書きかけ。</summary>
    Incomplete,
    /// <summary>読んだ後に別の書き手がリビジョンを進めた。</summary>
    RevisionConflict,
    /// <summary>取り込み済み（imported）のため他の状態は書けない。</summary>
    AlreadyTerminal,
    /// <summary>PC が同じ状態をすでに書いている（成功扱い）。</summary>
    AlreadyAtOrAhead,
    /// <summary>受信箱が設定されていない。</summary>
    Unavailable,
}

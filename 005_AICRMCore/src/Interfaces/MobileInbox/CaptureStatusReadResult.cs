namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>status file の読み取り結果。</summary>
public enum CaptureStatusReadResult
{
    /// <summary>読めた（文書あり）。</summary>
    Success,
    /// <summary>ファイルがない。</summary>
    NotFound,
    /// <summary>書きかけ（次の sweep で読み直す）。</summary>
    Incomplete,
    /// <summary>形式が正しくない、または識別子が不正。</summary>
    InvalidDocument,
    /// <summary>受信箱が設定されていない。</summary>
    Unavailable,
}

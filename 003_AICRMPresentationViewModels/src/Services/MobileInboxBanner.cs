/*
 * Turns one mobile-inbox sweep report into the main window's notice bar: cards imported, captures
 * that could not be taken in, or captures still arriving. With no inbox configured or nothing new,
 * the bar stays hidden.
 */
using AI_CRM.Core.MobileInbox.Verification;

namespace AI_CRM.Presentation.Services;

/// <summary>スマホ受信箱の案内バーの内容。</summary>
public sealed record MobileInboxBanner(string Icon, string Text, string Background, bool Visible)
{
    private static readonly MobileInboxBanner Hidden = new(string.Empty, string.Empty, "#FFF8E1", false);

    /// <summary>スイープ結果からバーの表示内容を決める。</summary>
    public static MobileInboxBanner From(SweepReport report)
    {
        if (!report.InboxConfigured) return Hidden;
        var failed = report.RejectedCount + report.UnsupportedSchemaCount + report.VerificationFailedCount
            + report.QuotaExceededCount + report.PcUpdateRequiredCount;
        if (report.ImportedCount > 0)
            return new("📱", $"スマホから名刺 {report.ImportedCount} 件を取り込みました。"
                + (failed > 0 ? $"（{failed} 件は取り込めませんでした）" : string.Empty), "#E8F5E9", true);
        if (failed > 0)
            return new("⚠", report.PcUpdateRequiredCount > 0
                ? $"スマホから届いた {failed} 件を取り込めませんでした。このPCのアプリを最新版に更新してください。"
                : $"スマホから届いた {failed} 件を取り込めませんでした。", "#FDECEA", true);
        var arriving = report.ReceivedCount + report.PendingCount;
        return arriving > 0 ? new("⟳", $"スマホから名刺 {arriving} 件を受け取っています…", "#FFF8E1", true) : Hidden;
    }
}

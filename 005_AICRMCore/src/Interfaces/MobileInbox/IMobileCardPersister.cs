using AI_CRM.Core.Domain.Import;
using AI_CRM.Core.MobileInbox.Import;

namespace AI_CRM.Core.Interfaces.MobileInbox;

/// <summary>読み取った名刺を顧客として保存する。</summary>
public interface IMobileCardPersister
{
    /// <summary>
    /// <paramref name="envelope"/> の解析結果と補助情報から顧客を登録し、名刺画像を付ける。
    /// </summary>
    Task<CardImportResult> PersistAsync(string captureId, MobileAnalysisEnvelope envelope, string frontImagePath, string? backImagePath);
}

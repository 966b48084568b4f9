/*
 * The JSON document signed inside a licence key. The key format fixes the property names, and
 * LicenseService reads them with the serializer's default, case-sensitive options, so each
 * property carries its JSON name.
 */
using System.Text.Json.Serialization;

namespace AI_CRM.Core.Domain;

/// <summary>ライセンスキーに署名付きで埋め込まれる内容。</summary>
public sealed class LicensePayload
{
    /// <summary>ライセンシー名。</summary>
    [JsonPropertyName("name")] public string? Name { get; set; }
    /// <summary>"subscription" / "lifetime"。</summary>
    [JsonPropertyName("plan")] public string? Plan { get; set; }
    /// <summary>"free" / "solo" / "pro" / "business"。</summary>
    [JsonPropertyName("tier")] public string? Tier { get; set; }
    /// <summary>個別に有効化する機能名（FeatureKey の名前）。</summary>
    [JsonPropertyName("features")] public string[]? Features { get; set; }
    /// <summary>発行先 PC のマシン ID。空なら照合しない。</summary>
    [JsonPropertyName("fp")] public string? Fingerprint { get; set; }
    /// <summary>有効期限（日付）。空なら期限なし。</summary>
    [JsonPropertyName("expires")] public string? Expires { get; set; }
    /// <summary>利用席数。省略時は 1。</summary>
    [JsonPropertyName("seats")] public int Seats { get; set; } = 1;
    /// <summary>月間読み取り上限。null は無制限。</summary>
    [JsonPropertyName("monthlyScanLimit")] public int? MonthlyScanLimit { get; set; }
}

/*
 * Decides whether a feature is available for the current licence. An explicit feature-name entry
 * in the licence status enables the feature outright; otherwise the status is reduced to a plan
 * tier and compared with the feature's minimum tier in a static table. Each public call reads the
 * status afresh from the licence service, so results follow licence changes.
 */
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// IFeatureGate の既定実装。ライセンス状態とプラン階層、
/// および個別の機能フラグから各機能の有効/無効を判定する。
/// </summary>
public class FeatureGate : IFeatureGate
{
    /// <summary>各機能を有効化する下限プラン。</summary>
    private static readonly IReadOnlyDictionary<FeatureKey, LicenseTier> MinimumTier =
        new Dictionary<FeatureKey, LicenseTier>
        {
            [FeatureKey.GoogleContactSync] = LicenseTier.Solo,
            [FeatureKey.AppleContactSync] = LicenseTier.Solo,
            [FeatureKey.MassEmail] = LicenseTier.Solo,
            [FeatureKey.FullExport] = LicenseTier.Solo,
            [FeatureKey.PrioritySupport] = LicenseTier.Business,
            [FeatureKey.TeamUsers] = LicenseTier.Business,
        };

    private readonly ILicenseService _licenseService;

    public FeatureGate(ILicenseService licenseService)
    {
        _licenseService = licenseService;
    }

    /// <inheritdoc />
    public LicenseTier CurrentTier => ResolveTier(_licenseService.GetStatus());

    /// <inheritdoc />
    public bool IsEnabled(FeatureKey feature) => IsEnabled(feature, _licenseService.GetStatus());

    /// <inheritdoc />
    public bool IsEnabled(FeatureKey feature, LicenseStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // JWT の features クレーム（feature 名配列）に含まれていれば、
        // プラン階層に関わらず有効化する（個別機能のアドオン購入など）。
        if (HasFeatureFlag(status, feature))
        {
            return true;
        }

        var tier = ResolveTier(status);
        // The >= compares LicenseTier's underlying values, so it holds only while those values
        // rise with plan level; for example, an Active status with no tier resolves to Business
        // and so passes TeamUsers.
        return MinimumTier.TryGetValue(feature, out var required) && tier >= required;
    }

    /// <inheritdoc />
    public LicenseTier ResolveTier(LicenseStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Trial always counts as Pro, and every state other than Active or Trial counts as Free,
        // whatever Tier says.
        return status.State switch
        {
            LicenseState.Active => status.Tier ?? LicenseTier.Business,
            LicenseState.Trial => LicenseTier.Pro,
            _ => LicenseTier.Free,
        };
    }

    private static bool HasFeatureFlag(LicenseStatus status, FeatureKey feature)
    {
        var name = feature.ToString();
        foreach (var flag in status.Features)
        {
            // Matching is trimmed and case-insensitive against the enum member name, and null
            // entries never match.
            if (string.Equals(flag?.Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

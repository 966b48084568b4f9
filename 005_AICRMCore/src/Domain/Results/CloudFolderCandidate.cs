/*
 * A cloud-drive sync folder found on this PC, with the vault folder proposed inside it.
 */
namespace AI_CRM.Core.Domain.Results;

/// <summary>保管庫の置き場所の候補（クラウドドライブの同期フォルダ）。</summary>
public sealed record CloudFolderCandidate(string RootPath, string DisplayName, string RecommendedVaultPath);

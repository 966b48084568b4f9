namespace AI_CRM.Presentation.ViewModels.Settings;

/// <summary>
/// 연락처 사진 동기화 출처 선택 옵션.
/// </summary>
public sealed record ContactPhotoSyncModeOption(string Value, string Label);

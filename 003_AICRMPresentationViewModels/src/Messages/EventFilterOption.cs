namespace AI_CRM.Presentation.ViewModels.Messages;

/// <summary>
/// Модель фильтра по мероприятию.
/// </summary>
public record EventFilterOption(int? EventId, string DisplayName);

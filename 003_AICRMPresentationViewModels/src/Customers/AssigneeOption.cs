/*
 * One choice for who handles a customer; UserId may be null.
 */
namespace AI_CRM.Presentation.ViewModels.Customers;

public sealed record AssigneeOption(Guid? UserId, string DisplayName);

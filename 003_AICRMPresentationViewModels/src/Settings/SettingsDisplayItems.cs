/*
 * Turns settings data into display text: split plans become preview rows, filter options show
 * their label, and team rows derive Japanese role, status and button text from Role and IsActive.
 */
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Presentation.ViewModels.Settings;

public sealed record IndustryTagSplitPreviewItem(string SourceName, string PartsText, int UsageCount)
{
    /// <summary>
    /// Joins the parts with a spaced full-width plus, so parts A and B give "A ＋ B".
    /// </summary>
    public static IndustryTagSplitPreviewItem FromPlan(IndustryTagSplitPlan plan)
        => new(plan.SourceName, string.Join(" ＋ ", plan.Parts), plan.UsageCount);
}
public sealed record CategoryFilterOption(TagCategory? Value, string Label)
{
    /// <summary>
    /// Returning Label means anything that displays the option as text shows its label; Value is
    /// nullable, so an option can carry no category.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record IndustryCategoryFilterOption(IndustryCategory? Value, string Label)
{
    public override string ToString() => Label;
}



public sealed class TeamUserRowVm
{
    public Guid   Id          { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public UserRole    Role      { get; init; }
    public bool   IsActive    { get; init; }

    /// <summary>
    /// Every role other than Admin shows as member, and ToggleRoleText always offers the opposite
    /// role.
    /// </summary>
    public string RoleText    => Role == UserRole.Admin ? "管理者" : "メンバー";
    public string StatusText  => IsActive ? "利用中" : "停止中";
    public string ToggleRoleText => Role == UserRole.Admin ? "メンバーにする" : "管理者にする";
}

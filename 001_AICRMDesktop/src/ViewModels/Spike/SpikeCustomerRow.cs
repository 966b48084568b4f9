/*
 * A flat row of customer fields bound to the grid. Its setters let committed cell edits be written
 * back, while Id stays fixed.
 */
namespace AI_CRM.Desktop.ViewModels.Spike;

public sealed class SpikeCustomerRow
{
    public int Id { get; init; }
    public string LastName { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string Segment { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}

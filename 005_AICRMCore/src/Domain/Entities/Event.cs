/*
 * Events (交流会 etc.) and the link recording which customer was met at which event.
 */
namespace AI_CRM.Core.Domain.Entities;

/// <summary>イベント。</summary>
public class Event
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime EventDate { get; set; }
    public string? Location { get; set; }
    public string? Description { get; set; }
    public ICollection<CustomerEvent> CustomerEvents { get; set; } = new List<CustomerEvent>();
}

/// <summary>お客様とイベントの関連（キーは CustomerId, EventId の順）。</summary>
public class CustomerEvent
{
    public int CustomerId { get; set; }
    public Customer Customer { get; set; }
    public int EventId { get; set; }
    public Event Event { get; set; }
    /// <summary>出会った日時。</summary>
    public DateTime MetAt { get; set; }
    public string? Notes { get; set; }
}

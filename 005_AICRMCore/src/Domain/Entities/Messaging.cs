/*
 * Mail: templates with their attachments, one history row per send run with a detail row per
 * recipient, and the queue of mails held back (daily limit) to be sent on a later start.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Entities;

/// <summary>メールの定型文。</summary>
public class MessageTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public TemplateType TemplateType { get; set; }
    /// <summary>対象の分類（名前で保存）。</summary>
    public string? TargetSegment { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public bool IsHtml { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new template has no attachments and the list is not null.
    /// </summary>
    public List<TemplateAttachment> Attachments { get; set; } = new();
}

/// <summary>定型文の添付ファイル。</summary>
public class TemplateAttachment
{
    public int Id { get; set; }
    /// <summary>
    /// Holds the Id of the MessageTemplate this attachment belongs to.
    /// </summary>
    public int MessageTemplateId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public DateTime AddedAt { get; set; }
}

/// <summary>メール送信 1 回分の履歴。</summary>
public class MessageSendHistory
{
    public int Id { get; set; }
    /// <summary>
    /// Keeps the template's name as text, not its Id, so a history row does not point back to a
    /// MessageTemplate row.
    /// </summary>
    public string TemplateName { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public int TotalCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public List<MessageSendDetail> Details { get; set; } = new();
}

/// <summary>メール送信の宛先ごとの結果。</summary>
public class MessageSendDetail
{
    public int Id { get; set; }
    /// <summary>
    /// Holds the Id of the MessageSendHistory row this recipient result belongs to.
    /// </summary>
    public int MessageSendHistoryId { get; set; }
    public int CustomerId { get; set; }
    /// <summary>
    /// Recipient name and address are stored as text beside CustomerId, so the detail row holds
    /// them on its own.
    /// </summary>
    public string RecipientName { get; set; } = string.Empty;
    public string RecipientEmail { get; set; } = string.Empty;
    /// <summary>
    /// DeliveryStatus has two values, Sent and Failed; ErrorMessage is nullable and can stay null.
    /// </summary>
    public DeliveryStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime SentAt { get; set; }
}

/// <summary>日次上限で後回しにした送信待ちメール 1 通（宛先ごと、差し込み済み）。</summary>
public class EmailQueueItem
{
    public int Id { get; set; }
    /// <summary>結果を書き足す送信履歴。</summary>
    public int? MessageSendHistoryId { get; set; }
    public int CustomerId { get; set; }
    public string RecipientName { get; set; } = string.Empty;
    public string RecipientEmail { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public bool IsHtml { get; set; }
    /// <summary>添付ファイルのパス（改行区切り）。</summary>
    public string? AttachmentPaths { get; set; }
    /// <summary>
    /// Takes one of the four EmailQueueStatus values: Queued, Sending, Sent or Failed.
    /// </summary>
    public EmailQueueStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// On a new item AttemptCount starts at 0, and LastAttemptAt and LastError start as null.
    /// </summary>
    public int AttemptCount { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public string? LastError { get; set; }
}

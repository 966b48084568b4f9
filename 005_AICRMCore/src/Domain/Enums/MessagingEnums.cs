/*
 * Enums for mail: template kinds, per-recipient results, queue states and how mail is sent.
 */
namespace AI_CRM.Core.Domain.Enums;

/// <summary>定型文の種類（個別メール、セットアップ案内）。</summary>
public enum TemplateType { IndividualMail, SetupGuide }

/// <summary>宛先ごとの送信結果。</summary>
public enum DeliveryStatus { Sent, Failed }

/// <summary>送信待ちメールの状態。</summary>
public enum EmailQueueStatus { Queued, Sending, Sent, Failed }

/// <summary>メールの送り方（設定 mail_send_mode、名前で保存）。</summary>
public enum MailSendMode { Auto, Relay, Smtp }

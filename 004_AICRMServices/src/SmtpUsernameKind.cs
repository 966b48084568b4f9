/*
 * How a provider expects the SMTP login name: the whole address, the local part before the @, or
 * an ID the provider issued separately, which the user has to type in.
 */
namespace AI_CRM.Services;

/// <summary>SMTP ログイン名の種類。</summary>
internal enum SmtpUsernameKind
{
    /// <summary>メールアドレス全体。</summary>
    Email,
    /// <summary>プロバイダが別に発行した ID（利用者の入力が必要）。</summary>
    SeparateId,
    /// <summary>@ より前の部分。</summary>
    LocalPart,
}

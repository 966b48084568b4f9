/*
 * Sealed record holding a success flag, an optional URL and a message.
 */
namespace AI_CRM.Core.Interfaces;

public sealed record ManualLinkResult(bool Success, string? Url, string Message);

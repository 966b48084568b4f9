/*
 * Sealed record pairing a success flag, nullable key and message.
 */
namespace AI_CRM.Core.Interfaces;

public sealed record RetrievalResult(bool Success, string? ProductKey, string Message);

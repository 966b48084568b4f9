namespace AI_CRM.Core.Interfaces;

/// <summary>Result of optimising one image: its bytes and media type.</summary>
public sealed record OptimizedImage(byte[] Bytes, string MediaType);

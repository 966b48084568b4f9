/*
 * Pairs one SNS kind with the handle or URL found for it.
 */
using AI_CRM.Core.Domain.Enums;

namespace AI_CRM.Core.Domain.Results;

public sealed record SnsAccountCandidate(
    SnsKind Kind,
    string HandleOrUrl);

/*
 * Holds two fixed time limits as static readonly values, set once when the type initializes and
 * shared by every caller.
 */
using System;

namespace AI_CRM.Core.MobileInbox.Verification;

public static class MobileInboxVerificationPolicy
{
    /// <summary>
    /// 24h, fixed and not configurable.
    /// </summary>
    public static readonly TimeSpan VerificationTimeout = TimeSpan.FromHours(24);
    public static readonly TimeSpan HydrationTimeout = TimeSpan.FromMinutes(2);
}

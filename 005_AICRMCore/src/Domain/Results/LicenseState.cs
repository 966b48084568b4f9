/*
 * Licence states. Expired covers revoked and lapsed keys; TrialExpired is the end of the trial.
 */
namespace AI_CRM.Core.Domain.Results;

/// <summary>ライセンスの状態。</summary>
public enum LicenseState { Trial, Active, TrialExpired, Expired, Invalid }

/*
 * Small enums describing customer data: SNS kinds and the SES profile choices.
 */
namespace AI_CRM.Core.Domain.Enums;

/// <summary>SNS の種類。</summary>
public enum SnsKind { Line, Facebook, Instagram, YouTube, Twitter, LinkedIn, Other }

/// <summary>SES での立場。</summary>
public enum SesRole { Engineer, ProjectManager, Sales }

/// <summary>雇用形態（正社員、フリーランス、どちらも）。</summary>
public enum EmploymentType { Employee, Freelance, Both }

/// <summary>稼働状況（未着手、稼働可能、稼働中）。</summary>
public enum AvailabilityStatus { NotStarted, Available, Assigned }

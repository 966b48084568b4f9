/*
 * Enums for the import wizard: what is imported and how PDF pages map to cards. Both are stored by
 * name (drafts, settings).
 */
namespace AI_CRM.Core.Domain.Enums;

/// <summary>取り込みの種類。</summary>
public enum ImportType { BusinessCard, PhoneCardFrontBack, PhoneCardsBulk, PersonalSheet, ParticipantList, ContactsCsv, HubSpotCsv, MobileInbox }

/// <summary>PDF 名刺の読み方（1 ページ 1 枚、表裏 2 ページで 1 枚）。</summary>
public enum PdfCardImportMode { SingleDocument, FrontBackPair }

/*
 * Builds the whole SQLite schema for the CRM in one step and takes it down again. Up first creates
 * every table, declaring each foreign key inside the table that holds it, then adds the secondary
 * indexes. Referenced tables such as Companies, Events, Tags and MessageTemplates are created
 * before the tables that point at them. Down drops dependents first and referenced tables last, so
 * no table is dropped while another still refers to it. Most tables use an autoincrementing
 * integer key, and several id columns carry no foreign key, so the database neither checks nor
 * cascades them.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AI_CRM.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Sqlite:Autoincrement annotation makes Id an INTEGER PRIMARY KEY AUTOINCREMENT,
            // so SQLite never hands out an id of a deleted row again; every table below with this
            // annotation behaves the same way. DateTime columns are declared TEXT and bool columns
            // INTEGER because SQLite has no dedicated date or boolean type. AuditLogs has no
            // foreign keys, so deleting a user or any other row leaves its audit rows in place,
            // and UserId may name an account that no longer exists. EntityId is TEXT, so it can
            // hold the int, Guid and string keys used by the tables below.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: false),
                    EntityId = table.Column<string>(type: "TEXT", nullable: false),
                    Action = table.Column<int>(type: "INTEGER", nullable: false),
                    ChangedColumns = table.Column<string>(type: "TEXT", nullable: false),
                    OldValues = table.Column<string>(type: "TEXT", nullable: true),
                    NewValues = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    UserNameSnapshot = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // Companies is the principal for Customers.CompanyId, so it must exist before
            // Customers is created. Name is its only required text column. Deleting a company does
            // not delete customers: the SetNull rule on Customers clears their CompanyId instead.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    Website = table.Column<string>(type: "TEXT", nullable: true),
                    Industry = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Companies", x => x.Id);
                });

            // FieldKey has no unique index, so the database accepts two definitions with the same
            // key, and any uniqueness has to be checked before insert. Deleting a definition
            // cascades to every CustomFieldValues row that uses it, for all customers.
            migrationBuilder.CreateTable(
                name: "CustomFieldDefinitions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FieldKey = table.Column<string>(type: "TEXT", nullable: false),
                    FieldName = table.Column<string>(type: "TEXT", nullable: false),
                    FieldType = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomFieldDefinitions", x => x.Id);
                });

            // Both customer ids are plain integers with no foreign key, so an exclusion row
            // outlives the deletion of either customer. The unique index created further down
            // treats the pair as ordered. For example, (3, 7) and (7, 3) are different keys, so a
            // pair is stored only once only if every writer puts the ids in the same order.
            migrationBuilder.CreateTable(
                name: "DuplicateExclusions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerIdLow = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerIdHigh = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DuplicateExclusions", x => x.Id);
                });

            // A queue row copies the recipient name, address, subject and body instead of pointing
            // at a template or a customer record. CustomerId and MessageSendHistoryId have no
            // foreign key, and MessageSendHistoryId may be null, so deleting the customer or the
            // history leaves queued rows as they are. AttemptCount is required, while
            // LastAttemptAt and LastError may be null.
            migrationBuilder.CreateTable(
                name: "EmailQueueItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MessageSendHistoryId = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    RecipientName = table.Column<string>(type: "TEXT", nullable: false),
                    RecipientEmail = table.Column<string>(type: "TEXT", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    IsHtml = table.Column<bool>(type: "INTEGER", nullable: false),
                    AttachmentPaths = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    LastAttemptAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmailQueueItems", x => x.Id);
                });

            // Events is the principal for CustomerEvents. Deleting an event removes its link rows
            // through the cascade declared there, but never the customers themselves.
            migrationBuilder.CreateTable(
                name: "Events",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    EventDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Location = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Events", x => x.Id);
                });

            // TotalCount, SuccessCount and FailureCount are stored integers that the schema does
            // not tie to the MessageSendDetail rows. For example, a history with TotalCount 10 may
            // have any number of detail rows, and the counts change only when they are written.
            // Deleting a history cascades to all of its detail rows.
            migrationBuilder.CreateTable(
                name: "MessageSendHistories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TemplateName = table.Column<string>(type: "TEXT", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    SentAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TotalCount = table.Column<int>(type: "INTEGER", nullable: false),
                    SuccessCount = table.Column<int>(type: "INTEGER", nullable: false),
                    FailureCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageSendHistories", x => x.Id);
                });

            // MessageTemplates is the principal for TemplateAttachment, so deleting a template
            // deletes its attachment rows. Unlike Companies.UpdatedAt, both CreatedAt and
            // UpdatedAt are non-null here, so an insert must set both. TemplateType and
            // TargetSegment are stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "MessageTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    TemplateType = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetSegment = table.Column<int>(type: "INTEGER", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    IsHtml = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageTemplates", x => x.Id);
                });

            // The key is the caller-supplied CaptureId rather than an autoincrement id, so every
            // insert must provide one. PendingPurgeRequired is an int column, not a bool.
            // CloudRevision is a 64-bit long in an INTEGER column. No table holds a foreign key to
            // this one: BusinessCards.MobileImportCaptureId is a plain TEXT column, so deleting a
            // job leaves those cards untouched.
            migrationBuilder.CreateTable(
                name: "MobileImportJobs",
                columns: table => new
                {
                    CaptureId = table.Column<string>(type: "TEXT", nullable: false),
                    DeviceUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorCode = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RetryAfter = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FirstSeenSizes = table.Column<string>(type: "TEXT", nullable: true),
                    FirstSeenAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PendingFileNames = table.Column<string>(type: "TEXT", nullable: true),
                    PendingPurgeRequired = table.Column<int>(type: "INTEGER", nullable: false),
                    PendingPurgedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CloudStatus = table.Column<string>(type: "TEXT", nullable: true),
                    CloudRevision = table.Column<long>(type: "INTEGER", nullable: true),
                    CloudPublishPending = table.Column<string>(type: "TEXT", nullable: true),
                    AnalysisJson = table.Column<string>(type: "TEXT", nullable: true),
                    ScanAttempts = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The TEXT primary key is compared with SQLite's default binary collation, so
                    // "abc" and "ABC" are two different keys, while a second insert with exactly
                    // the same CaptureId fails.
                    table.PrimaryKey("PK_MobileImportJobs", x => x.CaptureId);
                });

            // SesSkills.Name has no unique index, so the same skill name can be stored twice.
            // Deleting a skill cascades only to its CustomerSesSkill links.
            migrationBuilder.CreateTable(
                name: "SesSkills",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SesSkills", x => x.Id);
                });

            // Neither Name nor NormalizedName is unique or indexed, and NormalizedName may be
            // null. Deleting a tag cascades to its CustomerTags links only.
            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    NormalizedName = table.Column<string>(type: "TEXT", nullable: true),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    IndustryCategory = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.Id);
                });

            // The Guid key is stored as TEXT and is not generated by SQLite, so each insert must
            // supply it. PinHash and PinSalt are both non-null, so every account row carries both.
            // No foreign key points here: Customers.AssignedUserId and AuditLogs.UserId keep their
            // values when an account is deleted.
            migrationBuilder.CreateTable(
                name: "UserAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PinHash = table.Column<string>(type: "TEXT", nullable: false),
                    PinSalt = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserAccounts", x => x.Id);
                });

            // Customers is created after Companies because of the CompanyId foreign key. The
            // free-text Company column is separate from CompanyId, and the SetNull rule clears
            // only CompanyId. Likewise, AssignedTo and AssignedUserId are not linked to each other
            // or to UserAccounts. Autoincrement keeps customer ids that sit in unconstrained
            // columns elsewhere from ever being reused by a new customer after a delete. Those
            // columns are in DuplicateExclusions, EmailQueueItems and MessageSendDetail.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastNameKana = table.Column<string>(type: "TEXT", nullable: true),
                    FirstNameKana = table.Column<string>(type: "TEXT", nullable: true),
                    Company = table.Column<string>(type: "TEXT", nullable: true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    WebUrl = table.Column<string>(type: "TEXT", nullable: true),
                    Segment = table.Column<int>(type: "INTEGER", nullable: false),
                    Rank = table.Column<string>(type: "TEXT", nullable: true),
                    Region = table.Column<string>(type: "TEXT", nullable: true),
                    Prefecture = table.Column<string>(type: "TEXT", nullable: true),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    Industry = table.Column<string>(type: "TEXT", nullable: true),
                    AssignedTo = table.Column<string>(type: "TEXT", nullable: true),
                    AssignedUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Memo = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsOptedOut = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastContactedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    GoogleResourceName = table.Column<string>(type: "TEXT", nullable: true),
                    GooglePhotoHash = table.Column<string>(type: "TEXT", nullable: true),
                    AppleContactHref = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                    // With ReferentialAction.SetNull, deleting a company neither blocks the delete
                    // nor removes customers; it sets CompanyId to null on each of them. This works
                    // only because CompanyId is declared nullable.
                    table.ForeignKey(
                        name: "FK_Customers_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // MessageSendDetail.CustomerId has no foreign key, and the row keeps its own copy of
            // the recipient name and address. A detail row therefore survives the deletion of its
            // customer. SentAt is required on every row.
            migrationBuilder.CreateTable(
                name: "MessageSendDetail",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MessageSendHistoryId = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    RecipientName = table.Column<string>(type: "TEXT", nullable: false),
                    RecipientEmail = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    SentAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageSendDetail", x => x.Id);
                    // Cascade means deleting one MessageSendHistories row deletes every detail row
                    // recorded for that send.
                    table.ForeignKey(
                        name: "FK_MessageSendDetail_MessageSendHistories_MessageSendHistoryId",
                        column: x => x.MessageSendHistoryId,
                        principalTable: "MessageSendHistories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FileSizeBytes is a 64-bit long, so sizes above the int limit of 2,147,483,647 bytes
            // (about 2 GiB) still fit. FileName and FilePath are both required.
            migrationBuilder.CreateTable(
                name: "TemplateAttachment",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MessageTemplateId = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    FilePath = table.Column<string>(type: "TEXT", nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    AddedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TemplateAttachment", x => x.Id);
                    // Deleting a template removes these rows through the cascade. The database
                    // removes only the rows, never the files stored at FilePath.
                    table.ForeignKey(
                        name: "FK_TemplateAttachment_MessageTemplates_MessageTemplateId",
                        column: x => x.MessageTemplateId,
                        principalTable: "MessageTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each card must belong to exactly one customer, because CustomerId is non-null. Side
            // and SideOrder may be null. ImagePath is required, but it is only a stored path, so
            // deleting a card row leaves the image file where it is.
            migrationBuilder.CreateTable(
                name: "BusinessCards",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    ImagePath = table.Column<string>(type: "TEXT", nullable: false),
                    ScannedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Side = table.Column<string>(type: "TEXT", nullable: true),
                    SideOrder = table.Column<int>(type: "INTEGER", nullable: true),
                    Source = table.Column<string>(type: "TEXT", nullable: true),
                    MobileImportCaptureId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BusinessCards", x => x.Id);
                    // This and every foreign key to Customers declared below cascade. One customer
                    // delete therefore also removes rows from ten tables: business cards, event
                    // links, skill links, tag links, custom field values, email addresses, meeting
                    // records, phone numbers, the SES profile and SNS accounts.
                    table.ForeignKey(
                        name: "FK_BusinessCards_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This link table joins customers to events and carries its own data per link: MetAt
            // is required and Notes is optional.
            migrationBuilder.CreateTable(
                name: "CustomerEvents",
                columns: table => new
                {
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    EventId = table.Column<int>(type: "INTEGER", nullable: false),
                    MetAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows one row per customer and event. Recording the same
                    // customer at the same event again means updating that row, because a second
                    // insert fails the key.
                    table.PrimaryKey("PK_CustomerEvents", x => new { x.CustomerId, x.EventId });
                    table.ForeignKey(
                        name: "FK_CustomerEvents_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an event removes the link rows for all of its customers while the
                    // customers stay.
                    table.ForeignKey(
                        name: "FK_CustomerEvents_Events_EventId",
                        column: x => x.EventId,
                        principalTable: "Events",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A pure join table with no data of its own. A row exists only while both its customer
            // and its skill exist, because both foreign keys cascade.
            migrationBuilder.CreateTable(
                name: "CustomerSesSkill",
                columns: table => new
                {
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    SesSkillId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key's leading column is CustomerId, so it serves lookups by customer.
                    // Lookups by skill rely on IX_CustomerSesSkill_SesSkillId, created below.
                    table.PrimaryKey("PK_CustomerSesSkill", x => new { x.CustomerId, x.SesSkillId });
                    table.ForeignKey(
                        name: "FK_CustomerSesSkill_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CustomerSesSkill_SesSkills_SesSkillId",
                        column: x => x.SesSkillId,
                        principalTable: "SesSkills",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A pure join table between customers and tags. Both foreign keys cascade, so deleting
            // either side removes the link.
            migrationBuilder.CreateTable(
                name: "CustomerTags",
                columns: table => new
                {
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    TagId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same tag from being attached to one customer
                    // twice: a second insert of the pair fails.
                    table.PrimaryKey("PK_CustomerTags", x => new { x.CustomerId, x.TagId });
                    table.ForeignKey(
                        name: "FK_CustomerTags_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CustomerTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Values have their own Id, and there is no unique index on (CustomerId,
            // CustomFieldDefinitionId). The database therefore accepts several values for the same
            // customer and field. Value may be null, while UpdatedAt is required.
            migrationBuilder.CreateTable(
                name: "CustomFieldValues",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomFieldDefinitionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomFieldValues", x => x.Id);
                    // There are two cascade paths: deleting either the field definition or the
                    // customer removes the value row.
                    table.ForeignKey(
                        name: "FK_CustomFieldValues_CustomFieldDefinitions_CustomFieldDefinitionId",
                        column: x => x.CustomFieldDefinitionId,
                        principalTable: "CustomFieldDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CustomFieldValues_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsPrimary has no constraint behind it, so the schema allows a customer to have zero,
            // one or several addresses marked primary. Value is required, and Label may be null.
            migrationBuilder.CreateTable(
                name: "EmailAddresses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    Label = table.Column<string>(type: "TEXT", nullable: true),
                    IsPrimary = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmailAddresses", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EmailAddresses_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // MarkdownBody is non-null, so an empty string is accepted but null is rejected. Each
            // record belongs to exactly one customer.
            migrationBuilder.CreateTable(
                name: "MeetingRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    MeetingAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    MarkdownBody = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MeetingRecords", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MeetingRecords_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Value has no unique index, so the same number may appear on several customers or
            // twice on one.
            migrationBuilder.CreateTable(
                name: "PhoneNumbers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    Label = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PhoneNumbers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PhoneNumbers_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // MonthlyRate is a decimal stored as TEXT. Comparisons inside SQLite are therefore
            // textual, not numeric: for example, "1000" sorts before "950". The unique index on
            // CustomerId created below allows at most one profile per customer.
            migrationBuilder.CreateTable(
                name: "SesProfiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    SesRole = table.Column<int>(type: "INTEGER", nullable: false),
                    EmploymentType = table.Column<int>(type: "INTEGER", nullable: false),
                    YearsOfExperience = table.Column<int>(type: "INTEGER", nullable: true),
                    AvailabilityStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    AvailableFrom = table.Column<DateTime>(type: "TEXT", nullable: true),
                    WorkLocation = table.Column<string>(type: "TEXT", nullable: true),
                    NearestStation = table.Column<string>(type: "TEXT", nullable: true),
                    MonthlyRate = table.Column<decimal>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SesProfiles", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SesProfiles_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Kind is stored as INTEGER and HandleOrUrl is required. Nothing limits a customer to
            // one account per kind.
            migrationBuilder.CreateTable(
                name: "SnsAccounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    HandleOrUrl = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SnsAccounts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SnsAccounts_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are created only after every table exists. SQLite does not index foreign key
            // columns on its own, so these indexes let lookups by parent id, and the cascade
            // deletes that depend on them, find child rows without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_BusinessCards_CustomerId",
                table: "BusinessCards",
                column: "CustomerId");

            // This index is needed because the composite key on CustomerEvents starts with
            // CustomerId, so it cannot serve lookups by EventId alone.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerEvents_EventId",
                table: "CustomerEvents",
                column: "EventId");

            // This index covers finding a company's customers, including the rows that the SetNull
            // rule updates when a company is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_CompanyId",
                table: "Customers",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerSesSkill_SesSkillId",
                table: "CustomerSesSkill",
                column: "SesSkillId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerTags_TagId",
                table: "CustomerTags",
                column: "TagId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomFieldValues_CustomerId",
                table: "CustomFieldValues",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomFieldValues_CustomFieldDefinitionId",
                table: "CustomFieldValues",
                column: "CustomFieldDefinitionId");

            // The index is unique, so inserting the same (low, high) pair a second time fails with
            // a constraint error instead of adding a duplicate row.
            migrationBuilder.CreateIndex(
                name: "IX_DuplicateExclusions_CustomerIdLow_CustomerIdHigh",
                table: "DuplicateExclusions",
                columns: new[] { "CustomerIdLow", "CustomerIdHigh" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EmailAddresses_CustomerId",
                table: "EmailAddresses",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_MeetingRecords_CustomerId",
                table: "MeetingRecords",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_MessageSendDetail_MessageSendHistoryId",
                table: "MessageSendDetail",
                column: "MessageSendHistoryId");

            migrationBuilder.CreateIndex(
                name: "IX_PhoneNumbers_CustomerId",
                table: "PhoneNumbers",
                column: "CustomerId");

            // Being unique, this index turns SesProfiles into a one-to-one child of Customers: a
            // second profile for the same customer fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_SesProfiles_CustomerId",
                table: "SesProfiles",
                column: "CustomerId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SnsAccounts_CustomerId",
                table: "SnsAccounts",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_TemplateAttachment_MessageTemplateId",
                table: "TemplateAttachment",
                column: "MessageTemplateId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down starts with tables that no other table references. AuditLogs has no foreign
            // keys at all, and the next group holds foreign keys to the principals dropped at the
            // end. Indexes need no separate drop, because SQLite removes a table's indexes
            // together with the table.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "BusinessCards");

            migrationBuilder.DropTable(
                name: "CustomerEvents");

            migrationBuilder.DropTable(
                name: "CustomerSesSkill");

            migrationBuilder.DropTable(
                name: "CustomerTags");

            migrationBuilder.DropTable(
                name: "CustomFieldValues");

            migrationBuilder.DropTable(
                name: "DuplicateExclusions");

            migrationBuilder.DropTable(
                name: "EmailAddresses");

            migrationBuilder.DropTable(
                name: "EmailQueueItems");

            migrationBuilder.DropTable(
                name: "MeetingRecords");

            migrationBuilder.DropTable(
                name: "MessageSendDetail");

            migrationBuilder.DropTable(
                name: "MobileImportJobs");

            migrationBuilder.DropTable(
                name: "PhoneNumbers");

            migrationBuilder.DropTable(
                name: "SesProfiles");

            migrationBuilder.DropTable(
                name: "SnsAccounts");

            migrationBuilder.DropTable(
                name: "TemplateAttachment");

            // No table references UserAccounts and it references none, so its position among the
            // drops does not matter.
            migrationBuilder.DropTable(
                name: "UserAccounts");

            // From here on, only principal tables are dropped. Each one comes after every table
            // that held a foreign key to it.
            migrationBuilder.DropTable(
                name: "Events");

            migrationBuilder.DropTable(
                name: "SesSkills");

            migrationBuilder.DropTable(
                name: "Tags");

            migrationBuilder.DropTable(
                name: "CustomFieldDefinitions");

            migrationBuilder.DropTable(
                name: "MessageSendHistories");

            // Customers is dropped after its ten cascading dependents above and before Companies,
            // which its CompanyId references.
            migrationBuilder.DropTable(
                name: "Customers");

            migrationBuilder.DropTable(
                name: "MessageTemplates");

            // Companies goes last because Customers, the only table referencing it, is already
            // gone.
            migrationBuilder.DropTable(
                name: "Companies");
        }
    }
}

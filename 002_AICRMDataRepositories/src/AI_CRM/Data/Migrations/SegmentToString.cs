/*
 * Converts Customers.Segment and MessageTemplates.TargetSegment from number codes to text labels.
 * For each column it adds a TEXT column, fills it from the old column through a CASE mapping,
 * drops the old column and renames the new one into place. Down maps the labels back to their codes
 * and turns both columns back to INTEGER with AlterColumn.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace AI_CRM.Data.Migrations;

public partial class SegmentToString : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is NOT NULL, so the empty default gives existing rows a value until the
        // UPDATE below fills them.
        migrationBuilder.AddColumn<string>(
            name: "Segment_new",
            table: "Customers",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // The CAST lets codes be matched as strings, and any code without a label keeps its digits
        // as text, so 5 becomes '5'.
        migrationBuilder.Sql(@"
            UPDATE Customers SET Segment_new = CASE CAST(Segment AS TEXT)
                WHEN '0' THEN '一般'
                WHEN '1' THEN 'SES'
                ELSE CAST(Segment AS TEXT)
            END
        ");

        // The drop must come after the UPDATE, since the old column is the only source of the
        // values being copied.
        migrationBuilder.DropColumn("Segment", "Customers");
        migrationBuilder.RenameColumn("Segment_new", "Customers", "Segment");

        migrationBuilder.AddColumn<string>(
            name: "TargetSegment_new",
            table: "MessageTemplates",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // This uses the same mapping as Customers, plus code 2, which only this column maps.
        migrationBuilder.Sql(@"
            UPDATE MessageTemplates SET TargetSegment_new = CASE CAST(TargetSegment AS TEXT)
                WHEN '0' THEN '一般'
                WHEN '1' THEN 'SES'
                WHEN '2' THEN '全顧客共通'
                ELSE CAST(TargetSegment AS TEXT)
            END
        ");

        migrationBuilder.DropColumn("TargetSegment", "MessageTemplates");
        migrationBuilder.RenameColumn("TargetSegment_new", "MessageTemplates", "TargetSegment");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"
            UPDATE Customers SET Segment = CASE Segment
                WHEN '一般' THEN '0'
                WHEN 'SES' THEN '1'
                ELSE Segment
            END
        ");

        migrationBuilder.AlterColumn<int>(
            name: "Segment",
            table: "Customers",
            type: "INTEGER",
            nullable: false,
            oldClrType: typeof(string),
            oldType: "TEXT");

        migrationBuilder.Sql(@"
            UPDATE MessageTemplates SET TargetSegment = CASE TargetSegment
                WHEN '一般' THEN '0'
                WHEN 'SES' THEN '1'
                WHEN '全顧客共通' THEN '2'
                ELSE TargetSegment
            END
        ");

        migrationBuilder.AlterColumn<int>(
            name: "TargetSegment",
            table: "MessageTemplates",
            type: "INTEGER",
            nullable: false,
            oldClrType: typeof(string),
            oldType: "TEXT");
    }
}

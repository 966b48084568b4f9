/*
 * Describes a scanned business card file, deriving its displayed file name, a PDF flag from a
 * case-insensitive extension match, and the scan time converted to local time.
 */
using System.IO;

namespace AI_CRM.Presentation.ViewModels.Customers;

public class BusinessCardVm
{
    public int Id { get; set; }
    public string ImagePath { get; set; } = "";
    public DateTime ScannedAt { get; set; }

    /// <summary>UI表示用のファイル名</summary>
    public string FileName => System.IO.Path.GetFileName(ImagePath);
    public bool IsPdf => System.IO.Path.GetExtension(ImagePath)
        .Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    public string ScannedAtLabel => ScannedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
}

/*
 * Converters for values other than brushes: enum and int comparisons for radio buttons and wizard
 * steps, the Japanese label of a template type, soft line breaks made hard for the Markdown
 * viewer, and a file path decoded into a bitmap. Parameters given in markup arrive as strings.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using AI_CRM.Core.Domain.Enums;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace AI_CRM.Desktop.Converters;

/// <summary>列挙値がパラメータ名と等しいか（ラジオボタン用）。チェックされたらその値に戻す。</summary>
public class EnumToBoolConverter : IValueConverter
{
    /// <summary>
    /// Compares the two names with ToString and ordinal, case-sensitive equality, so parameter
    /// "IndividualMail" is true only for TemplateType.IndividualMail; a null value is always false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    /// <summary>外れた側のラジオボタン（false）は書き戻さない。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true && parameter is not null
            ? Enum.Parse(Nullable.GetUnderlyingType(targetType) ?? targetType, parameter.ToString()!)
            : BindingOperations.DoNothing;
}

/// <summary>整数値がパラメータと等しいか。チェックされたらパラメータの値に戻す。</summary>
public class IntEqualsConverter : IValueConverter
{
    /// <summary>
    /// The markup parameter arrives as a string and is parsed first: value 3 with "3" gives true,
    /// and an unparsable or missing parameter gives false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int i && int.TryParse(parameter?.ToString(), out var p) && i == p;

    /// <summary>
    /// Only the button being checked writes its number back; an unchecked one returns DoNothing, so
    /// it cannot overwrite the value another button just set.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true && int.TryParse(parameter?.ToString(), out var p) ? p : BindingOperations.DoNothing;
}

/// <summary>ウィザードの現在ステップ（int）がパラメータのステップ番号なら表示する。</summary>
public class StepVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Gives a bool for IsVisible: step 2 with parameter "2" shows the panel, and any other step
    /// hides it.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int step && int.TryParse(parameter?.ToString(), out var p) && step == p;

    /// <summary>
    /// Only one-way bindings can use it; a write-back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>ステップ 5 の一覧が空（件数 0 または空のコレクション）のときに案内を表示する。</summary>
public class Step5EmptyVisibilityConverter : IValueConverter
{
    /// <summary>
    /// A count of 0 or an empty ICollection shows the hint, and so does null. Any other non-null
    /// value hides it.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        int count => count == 0,
        ICollection collection => collection.Count == 0,
        _ => value is null,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>定型文の種類を日本語の表示名にする。</summary>
public class TemplateTypeConverter : IValueConverter
{
    /// <summary>
    /// Unlisted values show their plain ToString text, and null gives null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        TemplateType.IndividualMail => "個別メール",
        TemplateType.SetupGuide => "セットアップ案内",
        _ => value?.ToString(),
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// 段落内の単独の改行を Markdown の強制改行（行末 2 スペース）にし、入力どおりの改行で表示する。
/// 空行（段落の区切り）はそのまま残す。
/// </summary>
public class MarkdownSoftBreakConverter : IValueConverter
{
    /// <summary>
    /// Matches only a newline that has no newline before or after it, so "a\nb\n\nc" becomes "a
    /// \nb\n\nc" and the blank line stays a paragraph break.
    /// </summary>
    private static readonly Regex SingleNewline = new(@"(?<!\n)\n(?!\n)", RegexOptions.Compiled);

    /// <summary>
    /// CRLF is made LF first; otherwise the \r inside "\r\n\r\n" would hide the blank line from the
    /// lookarounds. Values that are not strings pass through unchanged.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string text ? SingleNewline.Replace(text.Replace("\r\n", "\n"), "  \n") : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>画像ファイルのパスを Bitmap にする。パラメータがあればその幅で縮小して読み込む。ファイルがなければ null。</summary>
public class PathToBitmapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a string, or a path with no file, gives null.
        if (value is not string path || !File.Exists(path))
            return null;
        // The stream is disposed when Convert returns.
        using var stream = File.OpenRead(path);
        // A positive width such as "120" decodes to that width. Zero, negative or unparsable
        // values load the image at full size.
        return int.TryParse(parameter?.ToString(), out var width) && width > 0
            ? Bitmap.DecodeToWidth(stream, width)
            : new Bitmap(stream);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

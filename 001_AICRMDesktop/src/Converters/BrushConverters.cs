/*
 * Converters that turn view-model values into brushes: colour strings ("#RRGGBB" or a colour
 * name) for the status bars and tag chips, the delivery status of a sent mail, and an error flag.
 * An empty or unreadable colour string gives null, so the property falls back to its style.
 */
using System.Globalization;
using AI_CRM.Core.Domain.Enums;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace AI_CRM.Desktop.Converters;

/// <summary>"#RRGGBB" などの色文字列をブラシにする（MainWindow のバー背景）。</summary>
public class StringToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string s && Color.TryParse(s, out var color) ? new SolidColorBrush(color) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>16 進の色コードをブラシにする（タグのチップ・グループ見出しの色）。</summary>
public class HexToBrushConverter : StringToBrushConverter
{
}

/// <summary>送信結果の色: 送信済みは緑、失敗は赤。</summary>
public class DeliveryStatusToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        DeliveryStatus.Sent => new SolidColorBrush(Color.Parse("#2E7D32")),
        DeliveryStatus.Failed => new SolidColorBrush(Color.Parse("#C62828")),
        _ => null,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// エラー表示の文字色: true（またはエラーメッセージのある文字列）なら赤、それ以外は本文色。
/// </summary>
public class ErrorColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true || value is string { Length: > 0 }
            ? new SolidColorBrush(Color.Parse("#C62828"))
            : new SolidColorBrush(Color.Parse("#1F2933"));

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

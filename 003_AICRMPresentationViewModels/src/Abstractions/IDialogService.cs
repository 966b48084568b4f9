/*
 * Message dialogs as the view models ask for them: a plain message with a button set and an icon,
 * the three one-button shortcuts, a yes/no question and a yes/no/cancel question. The desktop
 * implements it with its own message window.
 */
namespace AI_CRM.Presentation.Abstractions;

/// <summary>ダイアログで押されたボタン。</summary>
public enum DialogResult { Ok, Cancel, Yes, No }

/// <summary>ダイアログに並べるボタンの組。</summary>
public enum DialogButtons { Ok, OkCancel, YesNo, YesNoCancel }

/// <summary>ダイアログのアイコン。</summary>
public enum DialogIcon { None, Info, Warning, Error, Question }

/// <summary>メッセージダイアログを表示するサービス。</summary>
public interface IDialogService
{
    /// <summary>メッセージを表示し、押されたボタンを返す。</summary>
    Task<DialogResult> ShowAsync(string message, string title,
        DialogButtons buttons = DialogButtons.Ok, DialogIcon icon = DialogIcon.Info);

    /// <summary>情報メッセージ（OK のみ）。</summary>
    Task InfoAsync(string message, string title = "情報");

    /// <summary>警告メッセージ（OK のみ）。</summary>
    Task WarnAsync(string message, string title = "警告");

    /// <summary>エラーメッセージ（OK のみ）。</summary>
    Task ErrorAsync(string message, string title = "エラー");

    /// <summary>はい／いいえで確認する。「はい」なら true。</summary>
    Task<bool> ConfirmAsync(string message, string title, DialogIcon icon = DialogIcon.Question);

    /// <summary>はい／いいえ／キャンセルで確認する。はい=true、いいえ=false、キャンセル=null。</summary>
    Task<bool?> ConfirmOrCancelAsync(string message, string title);
}

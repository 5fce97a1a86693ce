// Stand-in for the maker's library MelsaRa.Shared.Lib.UI (dialogs): message boxes shown through the WPF MessageBox.
using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

public static class MessageBoxEx
{
    /// <summary>Texts for up to four buttons: Button1 answers OK, Button2 Yes, Button3 No, Button4 Cancel.</summary>
    public class MessageBoxButtonOverride
    {
        public enum Button { Button1, Button2, Button3, Button4 }

        public string? Button1 { get; set; }
        public string? Button2 { get; set; }
        public string? Button3 { get; set; }
        public string? Button4 { get; set; }
        public Button DefaultButton { get; set; }
        public Button CancelButton { get; set; } = Button.Button4;
        public string? CheckBoxText { get; set; }
        public System.Windows.DataTemplate? IconTemplate { get; set; }
    }

    /// <summary>Shows a message box, owned by the active window when <paramref name="owned"/> is set.</summary>
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, bool owned = true)
    {
        Window? owner = owned ? ActiveWindow() : null;
        return owner != null
            ? MessageBox.Show(owner, text, caption, button, icon)
            : MessageBox.Show(text, caption, button, icon);
    }

    /// <summary>
    /// Shows a message box with the given button texts. The plain WPF box has no own texts, so the
    /// offered choices are listed in the message and mapped to Yes, No and Cancel; a check box
    /// cannot be shown, so its state comes back as given.
    /// </summary>
    public static (MessageBoxResult Result, bool Checked) Show(string text, string caption, MessageBoxButtonOverride buttons,
        MessageBoxImage icon = MessageBoxImage.None, bool useCheckbox = false, bool checkboxChecked = false)
    {
        var choices = new List<(string Text, MessageBoxResult Result)>();
        if (!string.IsNullOrEmpty(buttons.Button1)) choices.Add((buttons.Button1, MessageBoxResult.OK));
        if (!string.IsNullOrEmpty(buttons.Button2)) choices.Add((buttons.Button2, MessageBoxResult.Yes));
        if (!string.IsNullOrEmpty(buttons.Button3)) choices.Add((buttons.Button3, MessageBoxResult.No));
        if (!string.IsNullOrEmpty(buttons.Button4)) choices.Add((buttons.Button4, MessageBoxResult.Cancel));
        MessageBoxResult cancel = Map(buttons.CancelButton);
        var offered = choices.Where(c => c.Result != cancel).ToList();

        // Yes, No and Cancel stand for the offered choices in their order; Cancel is the cancel button.
        var standIns = new[] { MessageBoxResult.Yes, MessageBoxResult.No };
        var lines = new System.Text.StringBuilder(text);
        lines.AppendLine().AppendLine();
        for (int i = 0; i < offered.Count && i < standIns.Length; i++)
            lines.AppendLine($"{standIns[i]}: {offered[i].Text.Replace("_", string.Empty)}");
        if (useCheckbox && !string.IsNullOrEmpty(buttons.CheckBoxText))
            lines.AppendLine().AppendLine($"({buttons.CheckBoxText}: {(checkboxChecked ? "✓" : "-")})");

        MessageBoxButton shown = offered.Count >= 2 ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel;
        MessageBoxResult answer = Show(lines.ToString(), caption, shown, icon);
        MessageBoxResult result = answer switch
        {
            MessageBoxResult.Yes or MessageBoxResult.OK when offered.Count > 0 => offered[0].Result,
            MessageBoxResult.No when offered.Count > 1 => offered[1].Result,
            _ => cancel,
        };
        return (result, checkboxChecked);
    }

    private static MessageBoxResult Map(MessageBoxButtonOverride.Button button) => button switch
    {
        MessageBoxButtonOverride.Button.Button1 => MessageBoxResult.OK,
        MessageBoxButtonOverride.Button.Button2 => MessageBoxResult.Yes,
        MessageBoxButtonOverride.Button.Button3 => MessageBoxResult.No,
        _ => MessageBoxResult.Cancel,
    };

    private static Window? ActiveWindow()
    {
        var app = Application.Current;
        if (app == null) return null;
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
    }
}

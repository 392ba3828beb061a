using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

/// <summary>
/// Edits the relaunch command of one killed process (SuspendListEdity's kill list): a command box,
/// filled from the running exe on "Detect", then Save or Cancel. Save sets DialogResult true and
/// Result to the edited entry; an empty command is not saved. The layout is built in code (no .xaml).
/// </summary>
public sealed class KillRelaunchWindow : AppWindowBase
{
    private readonly string _processName;
    private readonly TextBox _command;

    public bool? DialogResult { get; private set; }
    public KillRelaunchEntry? Result { get; private set; }

    public KillRelaunchWindow(string processName, KillRelaunchEntry current)
    {
        _processName = processName ?? "";
        Title = _processName;
        _command = new TextBox
        {
            Text = current?.Command ?? "",
            PlaceholderText = LangExtension.Get("pro_kill_relaunch_need_command", "On - set a launch command."),
        };
        var detect = new Button { Content = LangExtension.Get("pro_kill_relaunch_detect", "Detect") };
        detect.Click += (_, _) => { var path = KillRelaunchStore.TryDetectExePath(_processName); if (!string.IsNullOrEmpty(path)) _command.Text = path; };
        var save = new Button { Content = LangExtension.Get("pro_kill_relaunch_save", "Save"), Style = Application.Current.Resources.TryGetValue("AccentButtonStyle", out var s) ? s as Style : null };
        save.Click += (_, _) => Save();
        var cancel = new Button { Content = LangExtension.Get("pro_hw_wizard_cancel", "Cancel") };
        cancel.Click += (_, _) => { DialogResult = false; Close(); };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(detect);
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        var root = new StackPanel { Spacing = 12, Padding = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = _processName, FontSize = 16 });
        root.Children.Add(_command);
        root.Children.Add(buttons);
        Content = root;
        UsePopupDialogChrome();
        SetSize(460, 200);
    }

    private void Save()
    {
        string cmd = (_command.Text ?? "").Trim();
        if (cmd.Length == 0) return;
        Result = new KillRelaunchEntry { Enabled = true, Command = cmd };
        DialogResult = true;
        Close();
    }
}

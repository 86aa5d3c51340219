// Replaces the .NET 5+ WinForms TaskDialog data types, which net48 and Mono lack.
// The program draws its own dialog from them (AlertForm); only the data is kept here.
namespace System.Windows.Forms;

/// <summary>What a task dialog shows: its caption, heading, text, icon, buttons and check box.</summary>
public sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public TaskDialogButtonCollection Buttons { get; set; } = [];
    public TaskDialogButton? DefaultButton { get; set; }
    public TaskDialogVerificationCheckBox? Verification { get; set; }
    public bool AllowCancel { get; set; }
}

/// <summary>A button of a task dialog; the standard ones are shared instances, compared by reference.</summary>
public sealed class TaskDialogButton
{
    public TaskDialogButton() { }

    public TaskDialogButton(string? text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text;
        Enabled = enabled;
        AllowCloseDialog = allowCloseDialog;
    }

    public string? Text { get; set; }
    public bool Enabled { get; set; } = true;
    public bool AllowCloseDialog { get; set; } = true;

    public static TaskDialogButton OK { get; } = new();
    public static TaskDialogButton Cancel { get; } = new();
    public static TaskDialogButton Yes { get; } = new();
    public static TaskDialogButton No { get; } = new();
    public static TaskDialogButton Retry { get; } = new();
    public static TaskDialogButton Close { get; } = new();
}

/// <summary>The buttons of a task dialog, in order.</summary>
public sealed class TaskDialogButtonCollection : List<TaskDialogButton>;

/// <summary>The icon of a task dialog; the standard ones are shared instances, compared by reference.</summary>
public sealed class TaskDialogIcon
{
    private TaskDialogIcon() { }

    public static TaskDialogIcon None { get; } = new();
    public static TaskDialogIcon Information { get; } = new();
    public static TaskDialogIcon Warning { get; } = new();
    public static TaskDialogIcon Error { get; } = new();
    public static TaskDialogIcon ShieldBlueBar { get; } = new();
}

/// <summary>The check box under a task dialog's text.</summary>
public sealed class TaskDialogVerificationCheckBox(string? text, bool isChecked = false)
{
    public string? Text { get; set; } = text;
    public bool Checked { get; set; } = isChecked;
}

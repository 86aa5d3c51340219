// Replaces System.Windows.Forms.Automation (.NET Framework 4.8's UI Automation notifications),
// which Mono's WinForms lacks. Mono has no UI Automation provider, so no notification is raised.
namespace System.Windows.Forms.Automation
{
    /// <summary>What kind of change a notification tells of.</summary>
    public enum AutomationNotificationKind
    {
        ItemAdded,
        ItemRemoved,
        ActionCompleted,
        ActionAborted,
        Other,
    }

    /// <summary>How a notification is queued among others.</summary>
    public enum AutomationNotificationProcessing
    {
        ImportantAll,
        ImportantMostRecent,
        All,
        MostRecent,
        CurrentThenMostRecent,
    }
}

namespace System.Windows.Forms
{
    using System.Windows.Forms.Automation;

    public static class AutomationMembers
    {
        extension(AccessibleObject accessible)
        {
            /// <summary>Tells a screen reader of a change: false, as there is no UI Automation client to tell under Mono.</summary>
            public bool RaiseAutomationNotification(AutomationNotificationKind kind, AutomationNotificationProcessing processing, string text) => false;
        }
    }
}

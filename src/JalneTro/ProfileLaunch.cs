using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// Runs <see cref="ProfileService"/>'s launch check at start-up, so an unreadable firm profile is
/// reported up front, then hands the edition to the standards pages and launches them.
/// </summary>
static class ProfileLaunch
{
    public static void Run()
    {
        try
        {
            var r = ProfileService.Default.LaunchCheck("auto");
            switch (r.Outcome)
            {
                case FirmOutcome.Unreadable:
                    Alert.Show(
                        "Couldn't read the firm profile\n\n" + r.Text,
                        Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                // Other outcomes need no prompt here.
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A launch that can't be checked is no reason to fail the launch.
        }

        Standards.IsPro = () => Edition.IsPro;
        Standards.Launch();
    }
}

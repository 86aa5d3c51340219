using System.Text;

namespace Allelin;

/// <summary>
/// The analytics rules as pure functions and constants, so what the
/// privacy policy promises is settled by the tests: how labels become
/// keys, how sizes and page counts are banded, how a licensee maps to a
/// firm, and when events are sent at all.
/// </summary>
internal static class TelemetryModel
{
    /// <summary>How a command was reached.</summary>
    public const string ViaMenu = "menu";
    public const string ViaShortcut = "shortcut";
    public const string ViaPalette = "palette";
    public const string ViaToolbar = "toolbar";
    public const string ViaContext = "context";

    /// <summary>Where the buy sheet was asked for from.</summary>
    public const string WhereBuySheet = "buy_sheet";
    public const string WhereBadge = "badge";
    public const string WhereWelcome = "welcome";
    public const string WhereGatedCommand = "gated_command";
    public const string WhereTrialEnded = "trial_ended";

    /// <summary>Where the license screens were asked for from.</summary>
    public const string WhereMenu = "menu";
    public const string WhereLicenseWindow = "license_window";
    public const string WhereFirmPacks = "firm_packs";
    public const string WhereSeatsFull = "seats_full";

    /// <summary>Personal mailbox domains, which name no firm.</summary>
    public static readonly HashSet<string> PersonalDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com", "outlook.com", "hotmail.com", "hotmail.co.uk",
        "live.com", "msn.com", "icloud.com", "me.com", "mac.com",
        "yahoo.com", "yahoo.co.uk", "aol.com", "proton.me", "protonmail.com",
        "gmx.com", "gmx.de", "gmx.net", "web.de", "mail.com", "zoho.com",
        "yandex.com", "fastmail.com",
    };

    /// <summary>What a raw activation failure message becomes, as a short reason.</summary>
    public static string? ActivationFailure(string? reason, bool noAnswer)
    {
        string m = (reason ?? "").Trim().ToLowerInvariant().Replace('’', '\'');
        if (noAnswer)
        {
            return m.Contains("purchasing opens soon", StringComparison.Ordinal) ? "not_open" : "offline";
        }
        if (m == "enter your license key.") return "empty";
        if (m.Contains("disabled", StringComparison.Ordinal)) return "disabled";
        if (m.Contains("expired", StringComparison.Ordinal)) return "expired";
        if (m.Contains("already active on", StringComparison.Ordinal) || UpgradeCopy.IsSeatsFull(m)) return "limit";
        if (m.Contains("isn't for", StringComparison.Ordinal)) return "not_allelin";
        if (m.Contains("wasn't found", StringComparison.Ordinal)
            || m.Contains("isn't valid", StringComparison.Ordinal)
            || m.Contains("activation was removed", StringComparison.Ordinal)) return "invalid";
        return "unknown";
    }

    /// <summary>
    /// The command an action is, found through the same name matching
    /// the rest of the app uses, so the dashboard groups by a vetted id
    /// instead of a free-typed tag.
    /// </summary>
    public static string? CommandId(KeyCatalog catalog, string title, string? path = null)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;
        return MenuMatcher.Match(catalog, new[] { (Path: path ?? "", Title: title) })[0]?.Id;
    }

    /// <summary>
    /// How an event gets out.
    /// </summary>
    public enum Mode { Off, Send, Print }

    /// <summary>
    /// The rule: an explicit off or a policy that forbids it is off;
    /// print is print; otherwise the setting must be on and a project
    /// key present, and a test run only sends when forced on.
    /// </summary>
    public static Mode Decide(string? env, string projectKey, bool setting, bool? policy, bool testRun)
    {
        string forced = (env ?? "").Trim().ToLowerInvariant();
        if (forced == "off" || policy == false) return Mode.Off;
        if (forced == "print") return Mode.Print;
        if (!setting || projectKey.Length == 0) return Mode.Off;
        if (testRun && forced != "on") return Mode.Off;
        return Mode.Send;
    }

    /// <summary>
    /// What a label becomes as a key: lowercase, anything that is not a
    /// letter or a digit becomes an underscore, trimmed, and 60
    /// characters at most. Commands and theme names both travel this
    /// way, so the same case is the same label everywhere.
    /// </summary>
    public static string Key(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var chars = new StringBuilder();
        string roman = name.Trim().ToLowerInvariant();
        foreach (char c in roman)
        {
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9'))
            {
                chars.Append(c);
            }
            else if (chars.Length > 0 && chars[^1] != '_')
            {
                chars.Append('_');
            }
        }
        string t = chars.ToString().Trim('_');
        return t.Length <= 60 ? t : t[..60].TrimEnd('_');
    }

    /// <summary>
    /// The five pages bands, and no exact count ever.
    /// </summary>
    public static string PagesBand(int pages)
        => pages <= 1 ? "1"
        : pages <= 10 ? "2-10"
        : pages <= 50 ? "11-50"
        : pages <= 200 ? "51-200"
        : "201+";

    /// <summary>
    /// The five size bands. Null when there is nothing to measure.
    /// </summary>
    public static string? SizeBand(long? bytes)
    {
        if (bytes is not { } b || b < 0) return null;
        return b < 1L << 20 ? "<1MB"
            : b < 10L << 20 ? "1-10MB"
            : b < 50L << 20 ? "10-50MB"
            : b < 200L << 20 ? "50-200MB"
            : "200MB+";
    }

    /// <summary>
    /// A licensee to a firm: the email's domain when it is a work one,
    /// the licensee's name when Gumroad sent one, nothing when there is
    /// only a personal address.
    /// </summary>
    public static (string Key, string Name)? Firm(string? email, string? licensee)
    {
        string figure = (licensee ?? "").Trim();
        int at = (email ?? "").Trim().LastIndexOf('@');
        if (at > 0 && at < email!.Trim().Length - 1)
        {
            string domain = email.Trim()[(at + 1)..].ToLowerInvariant();
            if (!PersonalDomains.Contains(domain))
            {
                return (domain, figure.Length > 0 && !figure.Contains('@') ? figure : domain);
            }
        }
        return figure.Length > 0 && !figure.Contains('@') ? (Key(figure), figure) : null;
    }

    /// <summary>
    /// Group identifiers are sent lowercased, so one address is one
    /// firm.
    /// </summary>
    public static string? Email(string? email)
    {
        string roman = (email ?? "").Trim().ToLowerInvariant();
        return roman.Contains('@') ? roman : null;
    }

    /// <summary>
    /// The usage and limit figures, with the limit also given as seats.
    /// </summary>
    public static Dictionary<string, object> SeatsProperties(int? limit, int? usage)
    {
        var properties = new Dictionary<string, object>();
        if (limit is > 0)
        {
            properties["activation_limit"] = limit;
            properties["seats"] = UpgradeCopy.Seats(limit.Value);
        }
        if (usage is >= 0)
        {
            properties["activation_usage"] = usage;
        }
        return properties;
    }
}

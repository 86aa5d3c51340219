using System.Text;

namespace Allelin;

/// <summary>The conversation asked when a save would rewrite a signed file, or an internally
/// signed PDF in a certified one. One script serves both platform wirings: failures are posted
/// back to native code, which shows the sheet and runs the answer.</summary>
internal static class SignedSave
{
    /// <summary>The script that asks the app for its current save plan, as JSON text.</summary>
    public const string PlanBody =
        "return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;";

    public const string SaveAnyway = "Save Anyway";
    public const string SaveCopy = "Save a Copy…";
    public const string Cancel = "Cancel";

    /// <summary>What the app calls a certification it refused, when it has no reason of its
    /// own to give.</summary>
    public const string CertifiedFallback =
        "This document is certified, so these changes can't be saved into it without invalidating the certification.";

    /// <summary>The plan the app answered window.allelin.savePlan() with, read defensively.
    /// A JSON string is read as the plan it holds.</summary>
    public static SavePlan? ParsePlan(System.Text.Json.JsonElement answer)
    {
        try
        {
            if (answer.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var text = answer.GetString();
                if (string.IsNullOrEmpty(text)) return null;
                using var nested = System.Text.Json.JsonDocument.Parse(text);
                return ParsePlan(nested.RootElement.Clone());
            }
            if (answer.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var signed = answer.TryGetProperty("signed", out var s)
                && s.ValueKind == System.Text.Json.JsonValueKind.True;
            var rewrite = answer.TryGetProperty("mode", out var m)
                && m.ValueKind == System.Text.Json.JsonValueKind.String && m.GetString() == "rewrite";
            var (cLevel, cReason) = Refusal(answer);
            return new SavePlan(signed, rewrite, Reasons(answer), cLevel, cReason);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>The app's reasons, trimmed, with empty ones left out. Never null.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Reasons(System.Text.Json.JsonElement m)
    {
        var result = new System.Collections.Generic.List<string>();
        if (m.ValueKind == System.Text.Json.JsonValueKind.Object
            && m.TryGetProperty("reasons", out var list)
            && list.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                if (item.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                var text = item.GetString()?.Trim();
                if (!string.IsNullOrEmpty(text)) result.Add(text);
            }
        }
        return result;
    }

    /// <summary>The document's own account of why a certification forbids this save, as the
    /// app's level (1 when it gives none) and its sentence. A certification that allows the
    /// change yields nothing.</summary>
    public static (int? Level, string? Reason) Refusal(System.Text.Json.JsonElement m)
    {
        if (m.ValueKind != System.Text.Json.JsonValueKind.Object
            || !m.TryGetProperty("certified", out var certified)
            || certified.ValueKind != System.Text.Json.JsonValueKind.Object)
            return (null, null);
        if (!certified.TryGetProperty("refused", out var refused)
            || refused.ValueKind != System.Text.Json.JsonValueKind.True)
            return (null, null);
        var level = certified.TryGetProperty("level", out var l)
            && l.ValueKind == System.Text.Json.JsonValueKind.Number
            && l.TryGetInt32(out var n)
                ? n
                : 1;
        return (level,
            certified.TryGetProperty("message", out var message)
                && message.ValueKind == System.Text.Json.JsonValueKind.String
                && message.GetString() is { Length: > 0 } text
                    ? text
                    : CertifiedFallback);
    }

    /// <summary>Whether the conversation is owed at all: the save needs a rewrite of a signed
    /// file, or the document is certified and refuses the change.</summary>
    public static bool NeedsAsk(SavePlan? plan) =>
        plan is { Signed: true, Rewrite: true } || plan is { CertifiedRefusal: true };

    /// <summary>The plan a rejected save reports after the fact, so the conversation still
    /// works when the host could not ask first. Null unless the failure says the file is
    /// signed.</summary>
    public static SavePlan? FromFailure(System.Text.Json.JsonElement m)
    {
        if (m.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        var signed = m.TryGetProperty("signed", out var s)
            && s.ValueKind == System.Text.Json.JsonValueKind.True;
        return signed ? new SavePlan(true, true, Reasons(m), Refusal(m).Level, Refusal(m).Reason) : null;
    }

    /// <summary>The sheet's heading, naming the file.</summary>
    public static string Title(string name) =>
        $"“{(string.IsNullOrEmpty(name) ? "This file" : name)}” is digitally signed";

    /// <summary>The reasons joined for the sheet's why-line.</summary>
    public static string Why(System.Collections.Generic.IReadOnlyList<string> reasons)
    {
        if (reasons.Count == 0) return "";
        return $" ({string.Join("; ", reasons)})";
    }

    /// <summary>The sheet's explanation, with the reasons.</summary>
    public static string Body(System.Collections.Generic.IReadOnlyList<string> reasons) =>
        "Saving this way will invalidate the signature: these changes mean the file has to be written again" + Why(reasons) + ".\n\n"
        + $"{SaveCopy} writes your changes to a new file and leaves the signed file as it is.";

    /// <summary>The sheet's heading for a certification that refuses the change.</summary>
    public static string CertifiedTitle(string name) =>
        $"“{(string.IsNullOrEmpty(name) ? "This file" : name)}” is certified";

    /// <summary>The sheet's explanation for a certification that refuses the change: the
    /// document's own wording when there is one, and the copy as the way around.</summary>
    public static string CertifiedBody(string? message) =>
        (string.IsNullOrWhiteSpace(message) ? CertifiedFallback : message)
            + $"\n\n{SaveCopy} writes your changes to a new file and leaves the certified file as it is.";

    /// <summary>The script that saves once the sheet allowed it: it finishes pending edits,
    /// saves with the app's flag for rewriting a signed file, as a copy when asked, and reports
    /// a failure through <paramref name="post"/> with <paramref name="failed"/> as the argument
    /// (Windows: "window.chrome.webview.postMessage", Linux:
    /// "window.webkit.messageHandlers.allelin.postMessage").</summary>
    public static string SaveAnywayScript(string post, string failed, bool copy = false) =>
        $$"""
        if (document.activeElement && document.activeElement.isContentEditable) document.activeElement.blur();
        Promise.resolve(window.allelin.save({ allowSignedRewrite: true{{(copy ? ", copy: true" : "")}} })).catch(function (e) {
          {{post}}({{failed}});
        }); 0
        """;

    /// <summary>The answer a note text carries: "save", "cancel", "copy", or "copy=" followed
    /// by the text that comes with the copy. Anything else yields null.</summary>
    public static (SignedChoice, string?)? Answer(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        if (text == "save") return (SignedChoice.SaveAnyway, null);
        if (text == "cancel") return (SignedChoice.Cancel, null);
        if (text == "copy") return (SignedChoice.SaveCopy, null);
        if (text.StartsWith("copy=", StringComparison.Ordinal))
            return (SignedChoice.SaveCopy, text["copy=".Length..]);
        return null;
    }

    public static readonly string SaveAnywayWindows =
        SaveAnywayScript("window.chrome.webview.postMessage",
            "{ type: 'shellSaveFailed', text: String(e && e.message || e) }");

    public static readonly string SaveAnywayLinux =
        SaveAnywayScript("window.webkit.messageHandlers.allelin.postMessage",
            "{ type: 'saveFailed', status: 0, message: String(e) }");

    public static readonly string SaveCopyWindows =
        SaveAnywayScript("window.chrome.webview.postMessage",
            "{ type: 'shellSaveFailed', text: String(e && e.message || e) }", copy: true);

    public static readonly string SaveCopyLinux =
        SaveAnywayScript("window.webkit.messageHandlers.allelin.postMessage",
            "{ type: 'saveFailed', status: 0, message: String(e) }", copy: true);
}

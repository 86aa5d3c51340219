namespace Allelin;

/// <summary>
/// The script that waits for the page's labels before reading them.
/// </summary>
internal static class PageLabels
{
    /// <summary>
    /// Runs first in a script that reads the labels: waits for the page's
    /// labels when the page offers a way to, and does nothing otherwise.
    /// </summary>
    public const string Wait = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); ";

    /// <summary>
    /// Wraps an expression so it is evaluated after the page has its labels,
    /// and its value comes out of the returned promise.
    /// </summary>
    /// <param name="expression">
    /// A JavaScript expression ending the snippet. Never a statement, which
    /// would end up inside the return statement.
    /// </param>
    public static string Then(string expression) =>
        "Promise.resolve(window.allelin.ensureLabels ? window.allelin.ensureLabels() : 0).then(function () { return " +
        expression + "; })";
}

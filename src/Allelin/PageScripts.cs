namespace Allelin;

/// <summary>Continuations of scripts that change the open document.</summary>
internal static class PageScripts
{
    /// <summary>Awaits a page script, then yields before the caller continues.</summary>
    public static async Task<string> Resume(Task<string> script)
    {
        try { return await script; }
        finally { await Task.Yield(); }
    }
}

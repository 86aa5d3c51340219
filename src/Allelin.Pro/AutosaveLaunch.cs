namespace Allelin;

/// <summary>Cold-launch recovery: in the Pro edition, adds every document that still has a
/// pending autosave to the files to reopen, unless it is already listed.</summary>
internal static class AutosaveLaunch
{
    public static void AddPending(List<string> files)
    {
        if (!Edition.IsPro) return;
        foreach (var pending in AutosaveStore.Shared.Pending())
            if (!files.Any(f => AppSettings.SamePath(f, pending.Document)))
                files.Add(pending.Document);
    }
}

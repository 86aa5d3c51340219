namespace Allelin;

// A downloaded update: where the file is and whether it is an installer.
internal sealed record DownloadedUpdate(string Path, bool IsInstaller);

/*
 * Applies an update only after this process has exited: it writes a PowerShell script and a list
 * of open documents next to the update, then starts Windows PowerShell on that script without
 * waiting for it. Launch swaps a new executable in over the current one, and LaunchInstaller runs
 * an MSI; both go through Run. Run passes this process's id so the script can wait for the exit,
 * and passes the document list so the script can reopen those files in whichever copy it starts.
 * The caller must exit promptly, because each script waits at most 120 seconds before giving up.
 */
namespace Allelin;

/// <summary>Starts the program that puts an update in place once its host has let go of it.</summary>
internal static class UpdateHelper
{
    /// <summary>
    /// Moves the target to a .bak file, copies the new executable over it and starts it. If the
    /// copy fails, or the new process exits with a nonzero code within 8 seconds, the backup is
    /// moved back and the old version is started. A new version still running after 8 seconds
    /// counts as success. If an old .bak can't be deleted, a timestamped backup name is used
    /// instead. The rename is tried up to 21 times, 500 ms apart; after that, the outer catch
    /// restores the backup only when the target is missing.
    /// </summary>
    private const string Script = """
        param([int]$ProcessId, [string]$Target, [string]$NewExe, [string]$FileList, [string]$Log)
        $ErrorActionPreference = 'Stop'
        function Write-Log([string]$Message) {
            try { Add-Content -LiteralPath $Log -Value ((Get-Date).ToString('u') + ' ' + $Message) } catch { }
        }
        function Start-App([string]$Exe) {
            $files = @()
            if (Test-Path -LiteralPath $FileList) {
                $files = @(Get-Content -LiteralPath $FileList -Encoding UTF8 | Where-Object { $_ -and (Test-Path -LiteralPath $_) })
            }
            if ($files.Count -gt 0) {
                $quoted = @($files | ForEach-Object { '"' + $_ + '"' })
                $p = Start-Process -FilePath $Exe -ArgumentList $quoted -PassThru
            } else {
                $p = Start-Process -FilePath $Exe -PassThru
            }
            $null = $p.Handle   # keeps ExitCode readable after it exits
            return $p
        }
        function Restore-Backup([string]$Backup) {
            if (Test-Path -LiteralPath $Backup) {
                if (Test-Path -LiteralPath $Target) { Remove-Item -LiteralPath $Target -Force }
                Move-Item -LiteralPath $Backup -Destination $Target
            }
        }
        $backup = $Target + '.bak'
        try {
            Write-Log "Updating $Target"
            $old = Get-Process -Id $ProcessId -ErrorAction SilentlyContinue
            if ($old -and -not $old.WaitForExit(120000)) { Write-Log 'The app is still running; update abandoned.'; exit 1 }
            if (Test-Path -LiteralPath $backup) {
                # Another copy of the app may still be running from the previous backup.
                try { Remove-Item -LiteralPath $backup -Force }
                catch { $backup = $Target + '.' + (Get-Date).ToString('yyyyMMddHHmmss') + '.bak' }
            }
            # Antivirus scanners can hold the file for a moment after the app exits.
            for ($i = 0; ; $i++) {
                try { Move-Item -LiteralPath $Target -Destination $backup; break }
                catch { if ($i -ge 20) { throw }; Start-Sleep -Milliseconds 500 }
            }
            try { Copy-Item -LiteralPath $NewExe -Destination $Target -Force }
            catch {
                Write-Log "Copying the new version failed: $_"
                Restore-Backup $backup
                $null = Start-App $Target
                exit 1
            }
            $new = Start-App $Target
            if ($new.WaitForExit(8000) -and $new.ExitCode -ne 0) {
                Write-Log "The new version exited with code $($new.ExitCode); restoring the previous version."
                Restore-Backup $backup
                $null = Start-App $Target
                exit 1
            }
            Write-Log 'Updated.'
        } catch {
            Write-Log "Update failed: $_"
            if (-not (Test-Path -LiteralPath $Target)) { try { Restore-Backup $backup } catch { Write-Log "Restoring failed: $_" } }
            if (Test-Path -LiteralPath $Target) { $null = Start-App $Target }
            exit 1
        }
        """;

    /// <summary>Runs the installer, then starts the installed copy. If msiexec fails, the copy that
    /// was running is still there, so there's nothing at all to restore.</summary>
    private const string InstallerScript = """
        param([int]$ProcessId, [string]$Msi, [string]$Installed, [string]$Current, [string]$FileList, [string]$Log, [string]$MsiLog)
        $ErrorActionPreference = 'Stop'
        function Write-Log([string]$Message) {
            try { Add-Content -LiteralPath $Log -Value ((Get-Date).ToString('u') + ' ' + $Message) } catch { }
        }
        function Start-App([string]$Exe) {
            $files = @()
            if (Test-Path -LiteralPath $FileList) {
                $files = @(Get-Content -LiteralPath $FileList -Encoding UTF8 | Where-Object { $_ -and (Test-Path -LiteralPath $_) })
            }
            if ($files.Count -gt 0) {
                $quoted = @($files | ForEach-Object { '"' + $_ + '"' })
                $null = Start-Process -FilePath $Exe -ArgumentList $quoted
            } else {
                $null = Start-Process -FilePath $Exe
            }
        }
        try {
            Write-Log "Installing $Msi"
            $old = Get-Process -Id $ProcessId -ErrorAction SilentlyContinue
            if ($old -and -not $old.WaitForExit(120000)) { Write-Log 'The app is still running; update abandoned.'; exit 1 }
            $msiexec = Join-Path $env:SystemRoot 'System32\msiexec.exe'
            $arguments = @('/i', ('"' + $Msi + '"'), '/passive', '/norestart', '/l*v', ('"' + $MsiLog + '"'))
            $p = Start-Process -FilePath $msiexec -ArgumentList $arguments -Wait -PassThru
            # 3010 / 1641: installed, a restart is wanted (never forced here).
            if ($p.ExitCode -ne 0 -and $p.ExitCode -ne 3010 -and $p.ExitCode -ne 1641) {
                Write-Log "msiexec exited with code $($p.ExitCode) (see $MsiLog); starting the previous version."
                if (Test-Path -LiteralPath $Current) { Start-App $Current }
                exit 1
            }
            if (-not (Test-Path -LiteralPath $Installed)) { throw "The installer didn't put Allelin PDF at $Installed." }
            Start-App $Installed
            Write-Log 'Installed.'
        } catch {
            Write-Log "Update failed: $_"
            if (Test-Path -LiteralPath $Installed) { Start-App $Installed }
            elseif (Test-Path -LiteralPath $Current) { Start-App $Current }
            exit 1
        }
        """;

    /// <summary>Starts the swap; the caller must close all windows right afterwards.</summary>
    public static void Launch(string newExe, string targetExe, IReadOnlyList<string> documents)
    {
        Run(
            Path.GetDirectoryName(Path.GetDirectoryName(newExe)),
            "apply-update.ps1",
            Script,
            documents,
            "-Target", targetExe,
            "-NewExe", newExe,
            "-Log", Path.Combine(Updater.LocalFolder, "update.log"));
    }

    /// <summary>Starts the installer; the caller must close all windows right afterwards.</summary>
    public static void LaunchInstaller(string msi, string? currentExe, IReadOnlyList<string> documents)
    {
        // This is where the installer is expected to put the executable. The script checks that it
        // exists only after msiexec reports success, and starts it in preference to the current
        // copy.
        var installed = UpdateFeed.InstalledExe(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // The script and list go in the MSI's own folder. Both scripts append to the same
        // update.log, while msiexec's verbose log goes to a separate file.
        Run(
            Path.GetDirectoryName(msi),
            "apply-installer.ps1",
            InstallerScript,
            documents,
            "-Msi", msi,
            "-Installed", installed,
            "-Current", currentExe!,
            "-Log", Path.Combine(Updater.LocalFolder, "update.log"),
            "-MsiLog", Path.Combine(Updater.LocalFolder, "update-msi.log"));
    }

    /// <summary>
    /// Writes the script and the document list, then starts PowerShell and returns at once. The
    /// trailing arguments are name/value pairs added after the common parameters, so they must
    /// match the param() block of scriptText.
    /// </summary>
    private static void Run(string? folder, string scriptName, string scriptText,
                            IReadOnlyList<string> documents, params string[] arguments)
    {
        var script = Path.Combine(folder!, scriptName);
        var files = Path.Combine(folder!, "documents.txt");
        // Existing files are overwritten. The byte order mark matters because Windows PowerShell
        // reads a script without one using the system code page, so non-ASCII text in it would be
        // misread.
        File.WriteAllText(script, scriptText, new System.Text.UTF8Encoding(true));
        // The list holds one path per line, read back with -Encoding UTF8. Start-App skips blank
        // lines and paths that no longer exist, and passes no arguments if none remain.
        File.WriteAllLines(files, documents, new System.Text.UTF8Encoding(true));

        // powershell.exe ships with Windows; a PowerShell 7 on the PATH may not exist everywhere
        // this is installed. -File with these parameters, built with ArgumentList so a space in a
        // path doesn't end up split (which it does with Arguments).
        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                      "WindowsPowerShell", "v1.0", "powershell.exe");
        // Without shell execution and with no window, the script runs hidden, so its only visible
        // traces are the log files.
        var startInfo = new System.Diagnostics.ProcessStartInfo(powershell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        };
        // The common parameters come first, followed by the caller's pairs spread in by the
        // collection expression. -ExecutionPolicy Bypass lets the written script run even under a
        // restrictive policy, for that PowerShell process only.
        foreach (var argument in (string[])
                 ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script,
                  "-ProcessId", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                  "-FileList", files, ..arguments])
        {
            // Each entry becomes one argument, quoted as needed by ProcessStartInfo.
            startInfo.ArgumentList.Add(argument);
        }
        // Disposing the Process object at the end of the method releases only this side's handle;
        // PowerShell keeps running after the method returns. If Start returns null, an IOException
        // is thrown and the caller's windows are still open.
        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new IOException("PowerShell didn't start.");
    }
}

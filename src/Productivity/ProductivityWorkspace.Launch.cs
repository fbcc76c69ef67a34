/*
 * Manages favourite project folders and the IDE and terminal paths kept in the workspace, and
 * builds the process launches that act on a project folder. Git status and dotnet build or test
 * runs start with redirected output through RunProcessAsync, which merges both streams into one
 * capped buffer and reports exit code, cancellation, timeout and truncation. IDE and terminal
 * launches start the configured executable in the folder and release the Process handle at once.
 * Every folder passes NormalizeFolder before use, and every stored change goes through Change.
 */
using System.Diagnostics;
using System.IO;

public sealed partial class ProductivityWorkspace
{
    /// <summary>
    /// The folder must exist. Without a name, the last folder segment is used, trimmed and limited
    /// to 100 characters. The limit and duplicate checks run inside Change against current state,
    /// and a throw there leaves nothing saved.
    /// </summary>
    public ProductivityProject AddProject(string folder, string? name = null)
    {
        folder = NormalizeFolder(folder);
        var project = new ProductivityProject(Guid.NewGuid(), Text(name ?? new DirectoryInfo(folder).Name, 100, "Projet"), folder);
        Change(s => { if (s.Projects.Count >= MaxProjects) throw new InvalidOperationException("Limite de 50 projets atteinte."); if (s.Projects.Any(p => string.Equals(p.Folder, folder, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Ce projet figure déjà dans les favoris."); s.Projects.Add(project); });
        return project;
    }
    /// <summary>
    /// Throws when no project has the id, so nothing is persisted for an unknown id.
    /// </summary>
    public void DeleteProject(Guid id) => Change(s => { if (s.Projects.RemoveAll(p => p.Id == id) == 0) throw new ArgumentException("Projet introuvable."); });
    /// <summary>
    /// The path must be an absolute, existing .exe. It is checked before Change, so an invalid path
    /// is never stored; the terminal setter below works the same way.
    /// </summary>
    public void ConfigureIde(string executable) { executable = Executable(executable, true); Change(s => s.IdeExecutable = executable); }
    public void ConfigureTerminal(string executable) { executable = Executable(executable, true); Change(s => s.TerminalExecutable = executable); }
    public static ProcessStartInfo GitStartInfo(string folder)
    {
        var info = Captured("git.exe", NormalizeFolder(folder));
        // ArgumentList passes each item as its own argument, so spaces in the folder need no
        // quoting. -C points git at the normalized folder.
        info.ArgumentList.Add("--no-pager"); info.ArgumentList.Add("-C"); info.ArgumentList.Add(info.WorkingDirectory); info.ArgumentList.Add("status"); info.ArgumentList.Add("--short"); info.ArgumentList.Add("--branch"); info.ArgumentList.Add("--untracked-files=normal");
        // GIT_TERMINAL_PROMPT=0 keeps git from waiting for credentials on the hidden console.
        // GIT_OPTIONAL_LOCKS=0 keeps status from taking optional repository locks.
        info.Environment["GIT_TERMINAL_PROMPT"] = "0"; info.Environment["GIT_OPTIONAL_LOCKS"] = "0"; return info;
    }
    public static ProcessStartInfo BuildStartInfo(string folder, WorkspaceBuildCommand command)
    {
        var info = Captured("dotnet.exe", NormalizeFolder(folder));
        // Any value other than Build or Test, such as a cast integer, is rejected before any
        // process is created.
        info.ArgumentList.Add(command switch { WorkspaceBuildCommand.Build => "build", WorkspaceBuildCommand.Test => "test", _ => throw new ArgumentOutOfRangeException(nameof(command)) });
        info.ArgumentList.Add("--nologo"); return info;
    }
    public static ProcessStartInfo IdeStartInfo(string executable, string folder)
    {
        var info = new ProcessStartInfo(Executable(executable, true)) { UseShellExecute = false, WorkingDirectory = NormalizeFolder(folder) };
        // The folder is the IDE's only argument. The terminal below gets no argument and relies on
        // its working directory.
        info.ArgumentList.Add(info.WorkingDirectory);
        return info;
    }
    public static ProcessStartInfo TerminalStartInfo(string executable, string folder) =>
        new(Executable(executable, true)) { UseShellExecute = false, WorkingDirectory = NormalizeFolder(folder) };
    /// <summary>
    /// Disposing the Process only releases its handle, and the IDE keeps running. A missing
    /// configuration and a null result from Start both surface as InvalidOperationException.
    /// </summary>
    public void OpenIde(string folder) { using var process = Process.Start(IdeStartInfo(IdeExecutable ?? throw new InvalidOperationException("Choisissez d'abord votre IDE."), folder)) ?? throw new InvalidOperationException("L'IDE n'a pas démarré."); }
    public void OpenTerminal(string folder) { using var process = Process.Start(TerminalStartInfo(TerminalExecutable ?? throw new InvalidOperationException("Choisissez d'abord votre terminal."), folder)) ?? throw new InvalidOperationException("Le terminal n'a pas démarré."); }
    /// <summary>
    /// Both streams are redirected, so the caller must drain them, as RunProcessAsync does.
    /// </summary>
    private static ProcessStartInfo Captured(string executable, string folder) =>
        new(executable) { WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
    public Task<WorkspaceProcessResult> GetGitStatusAsync(string folder, CancellationToken cancellationToken = default) =>
        RunProcessAsync(GitStartInfo(folder), TimeSpan.FromSeconds(15), cancellationToken);
    public Task<WorkspaceProcessResult> RunBuildAsync(string folder, WorkspaceBuildCommand command, CancellationToken cancellationToken = default) =>
        RunProcessAsync(BuildStartInfo(folder, command), TimeSpan.FromMinutes(10), cancellationToken);
    private static async Task<WorkspaceProcessResult> RunProcessAsync(ProcessStartInfo info, TimeSpan timeout, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var process = new Process { StartInfo = info };
        if (!process.Start()) throw new InvalidOperationException("Le processus n'a pas démarré.");
        var output = new System.Text.StringBuilder(); var gate = new object(); bool truncated = false;
        bool cancelled = false, timedOut = false;
        // Both readers start before the wait so that neither pipe stalls the child. Their text
        // lands interleaved in one builder guarded by the local gate.
        Task stdout = Drain(process.StandardOutput), stderr = Drain(process.StandardError);
        using var deadline = new CancellationTokenSource(timeout);
        // The linked token fires on caller cancellation or on the deadline. The catch tells the
        // two apart by checking the caller's own token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        try { await process.WaitForExitAsync(linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            cancelled = cancellationToken.IsCancellationRequested; timedOut = !cancelled;
            // Kill(true) ends the whole process tree, including any children dotnet spawned. An
            // exit that races the kill is ignored.
            if (!process.HasExited) try { process.Kill(true); } catch (InvalidOperationException) when (process.HasExited) { }
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        // The readers get up to three seconds after exit to finish. If they are still open, the
        // streams are closed, the resulting read errors are swallowed and the output is marked
        // truncated.
        try { await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            process.StandardOutput.Dispose(); process.StandardError.Dispose();
            try { await Task.WhenAll(stdout, stderr).ConfigureAwait(false); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            lock (gate) truncated = true;
        }
        async Task Drain(StreamReader reader)
        {
            var buffer = new char[2048]; int read;
            while ((read = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0) lock (gate)
            {
                output.Append(buffer, 0, read);
                // Keeps only the newest 65,536 characters. At 65,600 characters, the first 64 are
                // dropped and truncated is set.
                if (output.Length > MaxOutputCharacters) { output.Remove(0, output.Length - MaxOutputCharacters); truncated = true; }
            }
        }
        // ExitCode is null if the process is not reported as exited.
        lock (gate) return new(process.HasExited ? process.ExitCode : null, output.ToString(), cancelled, timedOut, truncated);
    }
}

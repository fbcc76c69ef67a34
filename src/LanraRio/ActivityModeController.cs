/*
 * Reads the foreground window's process and turns it into an activity mode (Normal, Gaming or
 * Developer) with an application name and a target process. WindowsActivitySource asks Windows for
 * the foreground window's process. It flags the app's own window, and returns an empty name when
 * the lookup fails. Update reads that activity once per call. In manual mode it applies the mode
 * from settings. In automatic mode it classifies the process and commits a changed result only
 * after it has stayed the same for the debounce interval.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace LanraRio;

public sealed record ForegroundActivity(string ProcessName, bool IsLanraRio = false, int ProcessId = 0);

internal sealed class WindowsActivitySource : IActivitySource
{
    /// <summary>
    /// Exception type name of the last lookup failure, so a run of failures of one type is traced
    /// only once; a successful lookup clears it.
    /// </summary>
    string lastFailure = "";

    public ForegroundActivity Read()
    {
        var handle = Native.GetForegroundWindow();
        // A zero handle means there is no foreground window, so the result has an empty name and
        // process ID 0.
        if (handle is 0) return new ForegroundActivity("");
        Native.GetWindowThreadProcessId(handle, out var processId);
        // The app's own window comes back with IsLanraRio set and no name, so the controller does
        // not classify itself.
        if (processId == Environment.ProcessId) return new ForegroundActivity("", true);
        try
        {
            // checked turns a process ID above int.MaxValue into an OverflowException, which the
            // filter below handles like any other lookup failure.
            using var process = Process.GetProcessById(checked((int)processId));
            lastFailure = "";
            return new ForegroundActivity(process.ProcessName, false, process.Id);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or OverflowException)
        {
            if (lastFailure != ex.GetType().Name)
                Trace.TraceWarning("Détection du mode indisponible ({0}).", ex.GetType().Name);
            lastFailure = ex.GetType().Name;
            return new ForegroundActivity("");
        }
    }
}

/// <summary>Résout Normal, Jeu ou Développeur une seule fois par mise à jour.</summary>
public sealed class ActivityModeController
{
    /// <summary>
    /// A classification result tied to its process; App is empty in Normal mode, while ProcessName
    /// always keeps the normalized name.
    /// </summary>
    sealed record Candidate(ActivityMode Mode, string App, ActivityDetection Detection, int ProcessId, string ProcessName);
    readonly IActivitySource source;
    readonly TimeSpan debounce;
    readonly Func<DateTimeOffset> clock;
    readonly Func<ForegroundActivity, bool>? isMeasuredGame;
    /// <summary>
    /// The candidate waiting out the debounce, and the clock time it was first seen unchanged.
    /// </summary>
    Candidate? pending;
    DateTimeOffset pendingSince;

    public string ApplicationName { get; private set; } = "";
    public bool Automatic { get; private set; } = true;
    public string TargetProcessName { get; private set; } = "";

    public ActivityModeController(IActivitySource source, TimeSpan? debounce = null,
        Func<DateTimeOffset>? clock = null, Func<ForegroundActivity, bool>? isMeasuredGame = null)
    {
        // A null debounce compares false here and then falls back to zero, which means no
        // debounce.
        if (debounce < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(debounce));
        this.source = source;
        this.debounce = debounce ?? TimeSpan.Zero;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.isMeasuredGame = isMeasuredGame;
    }

    public ActivityMode Mode { get; private set; }
    public int TargetProcessId { get; private set; }
    public ActivityDetection Detection { get; private set; }
    public ActivityMode? PendingMode => pending?.Mode;

    /// <summary>Retourne <c>true</c> si le mode actif ou l'application détectée change.</summary>
    public bool Update(Settings settings)
    {
        var oldMode = Mode;
        var oldApp = ApplicationName;
        var wasAutomatic = Automatic;
        // Automatic is recomputed on every call, and wasAutomatic keeps the previous value, so the
        // first automatic update after manual mode commits at once.
        Automatic = settings.ActivityMode == Settings.ActivityModes.Auto;
        var foreground = source.Read();
        var candidateName = NormalizeProcess(foreground.ProcessName);
        var monitorable = !foreground.IsLanraRio;
        if (!Automatic)
        {
            pending = null;
            // In manual mode the target still follows the foreground process, except for the app's
            // own window, which leaves the previous target in place.
            if (monitorable) SetTarget(foreground.ProcessId, candidateName);
            Mode = settings.ActivityMode switch
            {
                Settings.ActivityModes.Gaming => ActivityMode.Gaming,
                Settings.ActivityModes.Developer => ActivityMode.Developer,
                _ => ActivityMode.Normal
            };
            ApplicationName = "";
            Detection = ActivityDetection.Manual;
        }
        else if (monitorable)
        {
            var candidate = Classify(settings, foreground, candidateName);
            // A candidate equal to the committed mode and app is committed at once, which
            // refreshes the detection and target process, and any pending change is dropped.
            if (candidate.Mode == Mode && candidate.App == ApplicationName && wasAutomatic)
            {
                pending = null;
                Commit(candidate);
            }
            else
            {
                var now = clock();
                // The timer restarts when nothing is pending, when the mode or app differs from
                // the pending one, or when the clock went backwards. Example: with a 2 s debounce,
                // a Gaming candidate first seen at 10 s is still pending at 11 s and is committed
                // at 12 s, since 12 − 10 ≥ 2.
                if (pending is null || pending.Mode != candidate.Mode || pending.App != candidate.App || now < pendingSince) pendingSince = now;
                pending = candidate;
                if (!wasAutomatic || debounce <= TimeSpan.Zero || now - pendingSince >= debounce) { pending = null; Commit(candidate); }
            }
        }
        // A change of detection or target process alone does not make the method return true.
        return oldMode != Mode || oldApp != ApplicationName;
    }

    Candidate Classify(Settings settings, ForegroundActivity activity, string name)
    {
        // Order of precedence: a profile set to Gaming, Developer or Normal wins. With any other
        // profile mode, or no profile, the gaming list is checked first, then the developer list,
        // then the measured-game callback. Anything left is Normal with no detection.
        var profileMode = name.Length == 0 ? null : ApplicationProfileResolver.Find(settings, name)?.Mode;
        var (mode, detection) = profileMode switch
        {
            Settings.ActivityModes.Gaming => (ActivityMode.Gaming, ActivityDetection.Profile),
            Settings.ActivityModes.Developer => (ActivityMode.Developer, ActivityDetection.Profile),
            Settings.ActivityModes.Normal => (ActivityMode.Normal, ActivityDetection.Profile),
            _ when Matches(settings.GamingProcesses, name) => (ActivityMode.Gaming, ActivityDetection.ProcessList),
            _ when Matches(settings.DeveloperProcesses, name) => (ActivityMode.Developer, ActivityDetection.ProcessList),
            _ when isMeasuredGame?.Invoke(activity) is true =>
                (ActivityMode.Gaming, ActivityDetection.MeasuredGame),
            _ => (ActivityMode.Normal, ActivityDetection.None)
        };
        // Blanking App in Normal mode means that moving between two unclassified apps does not
        // count as a change.
        return new Candidate(mode, mode == ActivityMode.Normal ? "" : name, detection,
            activity.ProcessId, name);
    }

    void Commit(Candidate candidate)
    {
        Mode = candidate.Mode;
        ApplicationName = candidate.App;
        Detection = candidate.Detection;
        SetTarget(candidate.ProcessId, candidate.ProcessName);
    }

    void SetTarget(int processId, string processName)
    {
        TargetProcessId = processId;
        TargetProcessName = processName;
    }

    public static string NormalizeProcess(string value)
    {
        // Example: " C:\Games\Foo.EXE " gives "Foo", because the text is trimmed, reduced to its
        // file name, and a trailing .exe is removed in any case.
        var name = Path.GetFileName(value.Trim());
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// <summary>
    /// Entries are split on ';', trimmed, emptied ones dropped, and each is normalized, so
    /// "foo.exe; bar" matches "Foo". An empty name never matches.
    /// </summary>
    static bool Matches(string processes, string name) =>
        name.Length > 0 && processes.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(item => string.Equals(NormalizeProcess(item), name, StringComparison.OrdinalIgnoreCase));
}

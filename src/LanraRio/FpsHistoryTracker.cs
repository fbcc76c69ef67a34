/*
 * Keeps a short history of per-second FPS readings for one process and summarizes it. Add picks
 * the target key, rejects invalid or repeated readings, restarts the history after a gap, then
 * enqueues and prunes by age and capacity. Summary prunes against the clock again and returns null
 * if the newest sample is stale. Observe calls the two in that order.
 */
namespace LanraRio;

/// <summary>
/// Memoire courte des FPS RTSS. Une horloge peut etre injectee, par exemple pour les tests.
/// </summary>
public sealed class FpsHistoryTracker
{
    public const string SourceLabel = "RTSS · moyennes par seconde (pas de 1 % low par image)";
    public const double MaxPlausibleFps = 10_000d;

    /// <summary>
    /// Tick holds the reading's MeasurementEndTick and is used to spot a reading that was already
    /// recorded.
    /// </summary>
    private readonly record struct Sample(DateTimeOffset At, double Fps, double? FrameTimeMs, uint? Tick);

    private readonly TimeSpan window;
    private readonly TimeSpan maxGap;
    private readonly int capacity;
    private readonly Func<DateTimeOffset> clock;
    private readonly Queue<Sample> samples = new();
    private string target = "";

    public FpsHistoryTracker(TimeSpan? window = null, int capacity = 300, TimeSpan? maxGap = null, Func<DateTimeOffset>? clock = null)
    {
        this.window = window ?? TimeSpan.FromSeconds(60);
        this.maxGap = maxGap ?? TimeSpan.FromSeconds(5);
        if (this.window <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(window));
        if (this.maxGap <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maxGap));
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public int Count => samples.Count;
    public IReadOnlyList<double> FpsHistory => samples.Select(sample => sample.Fps).ToArray();

    public void Reset() => samples.Clear();

    /// <summary>Ajoute une lecture FPS valide. Retourne true seulement pour une nouvelle mesure.</summary>
    public bool Add(int processId, string? processName, FpsReading reading)
    {
        // A positive id gives the key "#" plus the id, e.g. 1234 gives "#1234"; otherwise the key
        // is the normalized, lowercased name. The key is compared before the reading is validated,
        // so an invalid reading for a new process still clears the old history.
        var newTarget = processId > 0 ? "#" + processId : ActivityModeController.NormalizeProcess(processName).ToLowerInvariant();
        if (newTarget != target)
        {
            samples.Clear();
            target = newTarget;
        }

        if (newTarget.Length == 0 ||
            reading.FramesPerSecond is not { } fpsValue ||
            !double.IsFinite(fpsValue) || fpsValue <= 0 || fpsValue > MaxPlausibleFps) return false;

        var now = clock();
        if (samples.Count > 0)
        {
            var previous = samples.Last();
            // If the clock went backwards or more than maxGap passed, the history restarts so
            // averages never span a pause. Otherwise, an equal end tick means no new second was
            // measured, so the sample is skipped.
            if (now < previous.At || now - previous.At > maxGap) samples.Clear();
            else if (reading.MeasurementEndTick is { } end && previous.Tick is { } previousTick && end == previousTick) return false;
        }

        // A bad frame time is stored as null rather than rejecting the whole sample.
        var frameTime = reading.FrameTimeMilliseconds is { } frame && double.IsFinite(frame) && frame > 0
            ? (double?)frame
            : null;

        samples.Enqueue(new Sample(now, fpsValue, frameTime, reading.MeasurementEndTick));
        Prune(now);
        return true;
    }

    public FpsWindowSummary? Observe(int processId, string? processName, FpsReading reading)
    {
        Add(processId, processName, reading);
        return Summary();
    }

    public FpsWindowSummary? Summary()
    {
        var now = clock();
        Prune(now);
        if (samples.Count == 0) return null;

        var latest = samples.Last();
        // Samples still inside the window are ignored once the newest is stale. For example, with
        // the 5 s default, a last sample at 0 s and now at 6 s returns null.
        if (now < latest.At || now - latest.At > maxGap) return null;

        var averageFps = 0d;
        var lowestFps = double.MaxValue;
        var highestFps = 0d;
        double? worstFrame = null;
        foreach (var item in samples)
        {
            averageFps += item.Fps;
            lowestFps = Math.Min(lowestFps, item.Fps);
            highestFps = Math.Max(highestFps, item.Fps);
            // worstFrame stays null when no sample carried a frame time.
            if (item.FrameTimeMs is { } frame) worstFrame = Math.Max(worstFrame ?? 0, frame);
        }

        return new FpsWindowSummary(
            samples.Count,
            latest.At - samples.Peek().At,
            latest.Fps,
            averageFps / samples.Count,
            lowestFps,
            highestFps,
            latest.FrameTimeMs,
            worstFrame,
            SourceLabel);
    }

    /// <summary>
    /// Samples are removed oldest first until the count is at most capacity and the oldest sample
    /// lies inside the window.
    /// </summary>
    private void Prune(DateTimeOffset now)
    {
        while (samples.Count > 0 && (samples.Count > capacity || now - samples.Peek().At > window)) samples.Dequeue();
    }
}

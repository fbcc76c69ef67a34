/*
 * Reads game frame rates from RTSS shared memory. Read opens the named map read-only on each call,
 * passes a view and the current tick to ReadSnapshot, and turns a missing map or an access error
 * into a reading with a null rate and a status text. ReadSnapshot checks the header, finds the
 * entry for the foreground process by id or by normalized name, and derives FPS from the frame
 * count over the sampled interval. ReadStats adds session statistics when entries are large enough
 * to hold them. The injectable clock lets the age check run against a chosen tick.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

/// <summary>Statistiques agrégées mesurées par RTSS pendant une session de mesure.</summary>
public sealed record RtssSessionStats(
    double MinimumFps,
    double AverageFps,
    double MaximumFps,
    TimeSpan Period,
    uint MeasurementCount,
    bool Recording);

public sealed record FpsReading(
    double? FramesPerSecond,
    string Status,
    double? FrameTimeMilliseconds = null,
    RtssSessionStats? Session = null,
    uint? MeasurementEndTick = null);

public sealed class RtssFpsSource : IFpsSource
{
    private readonly string mapName;
    /// <summary>
    /// Millisecond tick as uint; all interval arithmetic is unsigned, so a tick that has wrapped
    /// past zero still gives the right difference.
    /// </summary>
    private readonly Func<uint> clock;

    public RtssFpsSource()
        : this("RTSSSharedMemoryV2", () => unchecked((uint)Environment.TickCount))
    { }

    internal RtssFpsSource(string mapName, Func<uint> clock)
    { this.mapName = mapName; this.clock = clock; }

    /// <summary>
    /// Name of the last logged exception type, so a repeating failure is traced only once; it is
    /// cleared after a successful read.
    /// </summary>
    private string? lastFailure;

    public FpsReading Read(int processId, string processName)
    {
        try
        {
            using MemoryMappedFile file = MemoryMappedFile.OpenExisting(
                mapName, MemoryMappedFileRights.Read);
            using MemoryMappedViewAccessor view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            var result = ReadSnapshot(view, processId, processName, clock());
            lastFailure = null;
            return result;
        }
        catch (FileNotFoundException)
        {
            return new(null, "Lancez RivaTuner Statistics Server (RTSS), fourni avec MSI Afterburner.");
        }
        catch (Exception exception) when
            (exception is UnauthorizedAccessException or IOException)
        {
            if (lastFailure != exception.GetType().Name)
                System.Diagnostics.Trace.TraceWarning(
                    "Lecture des FPS RTSS impossible ({0}).", exception.GetType().Name);
            lastFailure = exception.GetType().Name;
            return new(null,
                "Accès RTSS impossible. Vérifiez que RTSS et LanraRio utilisent le même niveau de droits.");
        }
    }

    /// <summary>
    /// Minimum entry size in bytes for the statistics block, whose last field ends at offset 316.
    /// </summary>
    private const uint StatsPrefix = 316;

    private static RtssSessionStats? ReadStats(MemoryMappedViewAccessor view, long position)
    {
        uint recording = view.ReadUInt32(position + 284);
        uint startTick = view.ReadUInt32(position + 288);
        uint endTick = view.ReadUInt32(position + 292);
        uint measurementCount = view.ReadUInt32(position + 300);
        uint minimum = view.ReadUInt32(position + 304);
        uint average = view.ReadUInt32(position + 308);
        uint maximum = view.ReadUInt32(position + 312);
        // Statistics are stored in tenths of a frame per second, so 605 becomes 60.5; an end tick
        // before the start tick wraps to a huge duration and is rejected below.
        uint duration = endTick - startTick;
        if (startTick == 0 || measurementCount == 0 || duration == 0 ||
            duration > int.MaxValue || maximum == 0 ||
            maximum > 100000 || minimum > average || average > maximum)
            return null; // session interrompue ou non initialisée : ne pas publier de valeur fausse.
        return new RtssSessionStats(
            minimum / 10.0, average / 10.0, maximum / 10.0,
            TimeSpan.FromMilliseconds(duration), measurementCount, (recording & 1) != 0);
    }

    internal static FpsReading ReadSnapshot(
        MemoryMappedViewAccessor view, int processId, string processName, uint now)
    {
        FpsReading Invalid() => new(
            null, "Données RTSS incompatibles ou en cours d’initialisation.");
        // The header needs 20 bytes: the RTSS signature, a version whose high word must be 2, then
        // the entry size, the entries offset and the entry count.
        if (view.Capacity < 8 + 3 * 4 ||
            view.ReadUInt32(0) != ('R' << 24 | 'T' << 16 | 'S' << 8 | 'S') ||
            (view.ReadUInt32(4) >> 16) != 2)
            return Invalid();

        uint entrySize = view.ReadUInt32(8);
        uint entriesOffset = view.ReadUInt32(12);
        uint maximumEntries = view.ReadUInt32(16);
        // The whole entry table must fit inside the view; the size is computed in 64 bits so that
        // a large entry size times the entry count cannot overflow.
        if (entrySize < 284 || entriesOffset < 8 + 3 * 4 ||
            maximumEntries > 4096 ||
            entriesOffset + (ulong)entrySize * maximumEntries > (ulong)view.Capacity)
            return Invalid();
        if (processId <= 0 && string.IsNullOrWhiteSpace(processName))
            return new(null, "Passez au premier plan sur le jeu à mesurer.");
        string foregroundName = ActivityModeController.NormalizeProcess(processName);
        bool processObserved = false;
        for (uint index = 0; index < maximumEntries; index++)
        {
            long position = entriesOffset + (long)index * entrySize;
            uint identifier = view.ReadUInt32(position);
            // Empty slots have identifier 0; with a positive id only that process matches,
            // otherwise the name comparison below decides.
            if (identifier == 0 || (processId > 0 && (int)identifier != processId)) continue;
            if (processId <= 0)
            {
                var nameBytes = new byte[260];
                view.ReadArray(position + 4, nameBytes, 0, nameBytes.Length);
                int zero = Array.IndexOf(nameBytes, (byte)0);
                string entryName = ActivityModeController.NormalizeProcess(
                    Encoding.Latin1.GetString(nameBytes, 0, zero < 0 ? nameBytes.Length : zero));
                if (!entryName.Equals(foregroundName, StringComparison.OrdinalIgnoreCase)) continue;
            }
            processObserved = true;
            // The writer can change the entry while it is being read, so every field is read a
            // second time. On a mismatch the read is retried once, and if both attempts are torn
            // the search moves on to the next entry.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                uint startCounter = view.ReadUInt32(position + 268);
                uint endCounter = view.ReadUInt32(position + 272);
                uint frames = view.ReadUInt32(position + 276);
                uint duration = endCounter - startCounter;
                // An end tick later than now wraps to a huge age and fails the 3000 ms check.
                uint ageMilliseconds = now - endCounter;
                if (identifier != view.ReadUInt32(position) ||
                    startCounter != view.ReadUInt32(position + 268) ||
                    endCounter != view.ReadUInt32(position + 272) ||
                    frames != view.ReadUInt32(position + 276))
                    continue;
                if (startCounter == 0 || duration == 0 || duration > 10000 ||
                    ageMilliseconds > 3000 || frames == 0)
                    break;
                uint frameTimeMicroseconds = view.ReadUInt32(position + 280);
                double? frameTimeMilliseconds = frameTimeMicroseconds is > 0 and <= 10_000_000
                    ? frameTimeMicroseconds / 1000.0 : null;
                // Example: 120 frames over 2000 ms give 1000 × 120 / 2000 = 60 FPS, and a frame
                // time of 16667 µs becomes 16.667 ms.
                return new FpsReading(
                    1000d * frames / duration, "FPS du jeu · RTSS / MSI Afterburner",
                    frameTimeMilliseconds, entrySize >= StatsPrefix
                        ? ReadStats(view, position) : null, endCounter);
            }
        }
        // processObserved distinguishes a matching entry with stale or invalid counters from
        // having no matching entry at all.
        return new FpsReading(
            null, processObserved
                ? "En attente de nouvelles images du jeu (mesure RTSS périmée ou interrompue)."
                : "Jeu non mesuré par RTSS. Activez sa détection pour ce jeu si elle est compatible avec son anti-triche.");
    }
}

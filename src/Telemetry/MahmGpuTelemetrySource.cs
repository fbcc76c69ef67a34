/*
 * Reads GPU temperature and usage from MSI Afterburner's shared memory map. Read opens the map
 * read-only on each call and passes a view to ReadSnapshot. It turns a missing map or an access
 * error into an unavailable result with a status text, and lastFailure limits tracing to one
 * warning per distinct exception type. ReadSnapshot checks the header, then scans the entries at
 * most twice, using the timestamp read before and after each scan to detect a concurrent update.
 * It picks one GPU and, when the per-GPU block fits, reads that GPU's adapter name.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace LanraRio.Telemetry;

/// <summary>
/// Lit MSI Afterburner/RivaTuner en mémoire partagée. Aucun accès carte graphique,
/// OpenGL, OpenCL, CUDA ou capteur direct : LanraRio consomme uniquement le contrat
/// documenté de MAHM.
/// </summary>
public sealed class MahmGpuTelemetrySource : IGpuTelemetrySource
{
    public const string SourceLabel = "MSI Afterburner (surveillance matérielle)";

    /// <summary>
    /// Any other value in the first header word makes ReadSnapshot report incompatible data.
    /// </summary>
    private const uint Signature = 0x4D41_484D; // MAHM
    /// <summary>
    /// An entry whose GPU field holds this value is not tied to one GPU and is skipped.
    /// </summary>
    private const uint GlobalSource = 0xFFFF_FFFF;
    private const uint GpuTemperatureId = 0;
    private const uint GpuUsageId = 48;
    private const int NameLength = 260;
    /// <summary>
    /// The float reading sits at this offset in each entry, and the GPU index and source id follow
    /// at +16 and +20.
    /// </summary>
    private const int EntryDataOffset = 1300;
    /// <summary>
    /// This is the minimum entry size: 1300 plus six 32-bit words gives 1324 bytes, which covers
    /// the reads at +16 and +20.
    /// </summary>
    private const int EntryPrefix = EntryDataOffset + sizeof(uint) * 6;
    private const int DeviceOffset = 520;

    private readonly string mapName;
    private readonly Func<DateTimeOffset> clock;
    private readonly int? gpuIndex;
    private readonly TimeSpan maxAge;
    /// <summary>
    /// This holds the last traced exception type name so that repeated failures of the same type
    /// log only once. It is cleared after a successful read.
    /// </summary>
    private string lastFailure = "";

    public MahmGpuTelemetrySource(int? gpuIndex = null, TimeSpan? maxAge = null)
        : this("MAHMSharedMemory", () => DateTimeOffset.UtcNow, gpuIndex, maxAge)
    {
    }

    internal MahmGpuTelemetrySource(
        string mapName,
        Func<DateTimeOffset> clock,
        int? gpuIndex = null,
        TimeSpan? maxAge = null)
    {
        this.mapName = mapName;
        this.clock = clock;
        this.gpuIndex = gpuIndex;
        this.maxAge = maxAge ?? TimeSpan.FromSeconds(5);
    }

    public GpuTelemetry Read()
    {
        try
        {
            // The map and its view are disposed at the end of each call, so no handle is held
            // between polls. A view size of 0 maps the whole object.
            using var map = MemoryMappedFile.OpenExisting(
                mapName,
                MemoryMappedFileRights.Read);
            using var view = map.CreateViewAccessor(
                0,
                0,
                MemoryMappedFileAccess.Read);

            var reading = ReadSnapshot(view, clock(), gpuIndex, maxAge);
            lastFailure = "";
            return reading;
        }
        catch (FileNotFoundException)
        {
            return Unavailable("Lancez MSI Afterburner pour afficher la température et la charge GPU.");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // For example, two IOExceptions in a row log one warning, and a following
            // UnauthorizedAccessException logs again.
            if (lastFailure != ex.GetType().Name)
            {
                Trace.TraceWarning(
                    "Lecture GPU MSI Afterburner impossible ({0}).",
                    ex.GetType().Name);
            }
            lastFailure = ex.GetType().Name;
            return Unavailable(
                "Accès MSI Afterburner impossible. Vérifiez que les deux applications ont le même niveau de droits.");
        }
    }

    private static GpuTelemetry Unavailable(string status, DateTimeOffset? polledAt = null)
        => new(
            TemperatureCelsius: null,
            UtilizationPercent: null,
            Device: null,
            GpuIndex: null,
            PolledAt: polledAt,
            Source: SourceLabel,
            Status: status);

    internal static GpuTelemetry ReadSnapshot(
        MemoryMappedViewAccessor view,
        DateTimeOffset now,
        int? gpuIndex,
        TimeSpan maxAge)
    {
        var incompatible = Unavailable("Données MSI Afterburner incompatibles ou en cours d’initialisation.");
        // The view must hold the 32-byte header, match the signature, and have 2 in the upper 16
        // bits of the word at offset 4.
        if (view.Capacity < 32 || view.ReadUInt32(0) != Signature ||
            (view.ReadUInt32(4) >> 16) != 2)
            return incompatible;

        var headerSize = view.ReadUInt32(8);
        var headerEntries = view.ReadUInt32(12);
        var entrySize = view.ReadUInt32(16);
        var gpuEntries = view.ReadUInt32(24);
        var gpuEntrySize = view.ReadUInt32(28);
        // This is computed in ulong so the product cannot wrap. For example, header 32 plus 10
        // entries of 1324 bytes ends at 13272.
        var entryBlockEnd = headerSize + (ulong)entrySize * headerEntries;

        if (headerSize < 32 || entrySize < EntryPrefix || headerEntries > 4096 ||
            entryBlockEnd > (ulong)view.Capacity)
            return incompatible;

        // Adapter names are read only if the per-GPU block after the entries fits in the view and
        // each block entry reaches DeviceOffset plus 260 bytes.
        var supplementaryTextAvailable =
            gpuEntries <= 64 &&
            gpuEntrySize >= DeviceOffset + NameLength &&
            entryBlockEnd + (ulong)gpuEntrySize * gpuEntries <= (ulong)view.Capacity;

        // If the timestamp at offset 20 changes during a scan, the writer updated the map
        // mid-scan. The scan is retried once, and after that the update-in-progress status is
        // returned.
        for (var pass = 0; pass < 2; pass++)
        {
            var before = view.ReadInt32(20);
            if (before <= 0)
                return incompatible;

            var polledAt = DateTimeOffset.FromUnixTimeSeconds(before);
            // A reading is stale when it is older than maxAge or more than 1 s in the future. With
            // the 5 s default, a timestamp 7 s old is rejected and one 3 s old is accepted.
            if (now - polledAt > maxAge || polledAt - now > TimeSpan.FromSeconds(1))
                return Unavailable(
                    "Mesures MSI Afterburner périmées (surveillance arrêtée ou en pause).",
                    polledAt);

            var devices = new SortedDictionary<uint, (double? Temperature, double? Usage)>();
            for (uint entryIndex = 0; entryIndex < headerEntries; entryIndex++)
            {
                var entry = headerSize + (long)entryIndex * entrySize;
                var gpu = view.ReadUInt32(entry + EntryDataOffset + 16);
                var sourceChannel = view.ReadUInt32(entry + EntryDataOffset + 20);
                // Global entries, GPU indexes of 64 or more, and channels other than temperature
                // and usage are skipped.
                if (gpu == GlobalSource ||
                    gpu >= 64 ||
                    sourceChannel is not (GpuTemperatureId or GpuUsageId))
                    continue;
                if (gpuIndex is { } device && gpu != device)
                    continue;

                var data = view.ReadSingle(entry + EntryDataOffset);
                // An unseen GPU starts as (null, null). The first valid value per GPU and channel
                // wins, and later duplicates are ignored.
                devices.TryGetValue(gpu, out var current);
                if (sourceChannel == GpuTemperatureId &&
                    current.Temperature is null &&
                    ValidTemperature(data))
                    current.Temperature = data;
                if (sourceChannel == GpuUsageId &&
                    current.Usage is null &&
                    ValidUsage(data))
                    current.Usage = Math.Min(100, data);
                devices[gpu] = current;
            }

            var after = view.ReadInt32(20);
            if (before != after)
                continue;

            // The GPU with the highest usage is chosen, and a GPU without usage ranks as -1. Ties
            // go to the lower index, so GPU 0 at 12% and GPU 1 at 80% selects GPU 1.
            var selected = devices
                .Where(pair => pair.Value.Temperature is not null ||
                               pair.Value.Usage is not null)
                .OrderByDescending(pair => pair.Value.Usage ?? -1)
                .ThenBy(pair => pair.Key)
                .FirstOrDefault();

            // FirstOrDefault on an empty sequence yields key 0 with both values null, so this
            // branch means no GPU was monitored.
            if (selected.Value.Temperature is null && selected.Value.Usage is null)
                return Unavailable(
                    gpuIndex is null
                        ? "Température et charge GPU non surveillées dans MSI Afterburner."
                        : $"GPU {gpuIndex} non surveillé par MSI Afterburner.",
                    polledAt);

            // The name is read only for indexes within gpuEntries, at the entry block end plus
            // index times gpuEntrySize plus 520.
            var adapterName = supplementaryTextAvailable && selected.Key < gpuEntries
                ? ReadText(view, (long)entryBlockEnd
                    + selected.Key * gpuEntrySize
                    + DeviceOffset)
                : null;
            return new GpuTelemetry(
                selected.Value.Temperature,
                selected.Value.Usage,
                string.IsNullOrWhiteSpace(adapterName) ? null : adapterName,
                (int)selected.Key,
                polledAt,
                SourceLabel,
                "GPU · MSI Afterburner (surveillance matérielle)");
        }

        // This is reached only when the timestamp changed during both passes.
        return Unavailable("Mesures MSI Afterburner en cours de mise à jour.");
    }

    private static bool ValidTemperature(float value)
        => float.IsFinite(value) && value != float.MaxValue && value is >= -40 and <= 150;

    private static bool ValidUsage(float value)
        => float.IsFinite(value) && value is >= 0 and <= 100.5f;

    private static string ReadText(MemoryMappedViewAccessor view, long position)
    {
        var bytes = new byte[NameLength];
        view.ReadArray(position, bytes, 0, bytes.Length);
        var end = Array.IndexOf(bytes, (byte)0);
        // This reads 260 bytes, cuts them at the first zero byte or keeps all 260, then decodes as
        // Latin-1 and trims. A blank result becomes a null device.
        return Encoding.Latin1.GetString(bytes, 0, end < 0 ? bytes.Length : end).Trim();
    }
}

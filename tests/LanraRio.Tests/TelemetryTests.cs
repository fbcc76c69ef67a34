using System.IO.MemoryMappedFiles;
using System.Text;

namespace LanraRio.Tests;

public sealed class TelemetryTests
{
    /// <summary>
    /// These are the signatures the readers check. 0x5254_5358 differs in one byte and must be
    /// refused.
    /// </summary>
    private const uint Rtss = 0x5254_5353, Mahm = 0x4D41_484D;
    /// <summary>
    /// In the test layout each slot holds the owner name at +256 and the text at +512. The older
    /// version below puts the text at +0 instead.
    /// </summary>
    private const int OsdEntry = 4608, OsdOffset = 64;

    // Signature, version, puis les champs d’en-tête à partir de l’octet 8.
    private static MemoryMappedViewAccessor Memory(long size, uint signature, uint version, params uint[] header)
    {
        // The view holds its own mapping, so disposing the file here leaves it usable. The caller
        // disposes the view.
        using var file = MemoryMappedFile.CreateNew(null, size);
        var view = file.CreateViewAccessor();
        view.Write(0, signature);
        view.Write(4, version);
        for (int index = 0; index < header.Length; index++) view.Write(8 + 4 * index, header[index]);
        return view;
    }

    private static MemoryMappedViewAccessor Osd(uint version = 0x0002_0015, uint entrySize = OsdEntry, uint entries = 4) =>
        Memory(OsdOffset + entrySize * 4, Rtss, version, 0, 0, 0, entrySize, OsdOffset, entries);

    private static string Text(MemoryMappedViewAccessor view, long position)
    {
        var bytes = new byte[256];
        view.ReadArray(position, bytes, 0, bytes.Length);
        // This reads up to the first zero byte. The 256-byte window must contain one, otherwise
        // IndexOf returns -1 and GetString throws.
        return Encoding.ASCII.GetString(bytes, 0, Array.IndexOf(bytes, (byte)0));
    }

    /// <summary>
    /// A slot counts as taken once a zero-terminated owner name sits at +256.
    /// </summary>
    private static void Own(MemoryMappedViewAccessor view, int entry, string owner) =>
        view.WriteArray(OsdOffset + entry * OsdEntry + 256, Encoding.ASCII.GetBytes(owner + "\0"), 0, owner.Length + 1);

    [Fact]
    public void OverlayTakesAFreeSlotAfterRtssOwnRewritesItAndReleasesIt()
    {
        using var view = Osd();
        Own(view, 1, "Autre");
        var overlay = new RtssGamingOverlay("inutilisé");
        // Slot 0 is never claimed and slot 1 belongs to "Autre", so slot 2 is the first free one.
        const long slot = OsdOffset + 2 * OsdEntry;

        Assert.Equal("Overlay RTSS actif.", overlay.Write(view, "<C=168CFF>120 FPS<C>"));
        Assert.StartsWith("LanraRio-", Text(view, slot + 256));
        // Slot 0 stays untouched, and in this layout +0 of the claimed slot stays empty.
        Assert.Equal(("<C=168CFF>120 FPS<C>", "", "", 1u), (Text(view, slot + 512), Text(view, OsdOffset + 256), Text(view, slot), view.ReadUInt32(32)));

        Assert.Equal("Overlay RTSS actif.", overlay.Write(view, "90 FPS"));
        // Rewriting reuses the same slot instead of claiming slot 3. The counter goes to 2.
        Assert.Equal(("90 FPS", "", 2u), (Text(view, slot + 512), Text(view, slot + OsdEntry + 256), view.ReadUInt32(32)));

        Assert.Equal("Overlay retiré.", overlay.Write(view, null));
        // Removal clears only the overlay's own slot and still raises the counter.
        Assert.Equal(("", "", "Autre", 3u), (Text(view, slot + 256), Text(view, slot + 512), Text(view, OsdOffset + OsdEntry + 256), view.ReadUInt32(32)));
    }

    [Fact]
    public void OverlayReportsAFullTableAndForeignMemoryAndUsesTheShortTextBefore27()
    {
        using var full = Osd();
        for (int entry = 1; entry < 4; entry++) Own(full, entry, "Autre" + entry);
        Assert.Equal("Overlay indisponible : aucun emplacement RTSS libre.", new RtssGamingOverlay("x").Write(full, "FPS"));
        // A refused write must leave the counter at 0.
        Assert.Equal(0u, full.ReadUInt32(32));

        // Five declared entries do not fit the four allocated slots, so the memory is rejected.
        using var tooMany = Osd(entries: 5);
        Assert.Equal("Overlay indisponible : mémoire RTSS incompatible.", new RtssGamingOverlay("x").Write(tooMany, "FPS"));

        using var old = Osd(version: 0x0002_0006);
        Assert.Equal("Overlay RTSS actif.", new RtssGamingOverlay("x").Write(old, "FPS"));
        Assert.Equal(("FPS", ""), (Text(old, OsdOffset + OsdEntry), Text(old, OsdOffset + OsdEntry + 512)));
    }

    private static MemoryMappedViewAccessor Applications(uint signature = Rtss)
    {
        // The header holds entry size 284, array offset 32 and one entry. Each entry holds the
        // process id at +0, the name at +4, start and end ticks at +268 and +272, a frame count at
        // +276 and a frame time at +280.
        var view = Memory(32 + 284, signature, 0x0002_0015, 284, 32, 1);
        view.Write(32, 42u);
        view.WriteArray(36, Encoding.ASCII.GetBytes("Game.exe"), 0, 8);
        view.Write(32 + 268, 10_000u);
        view.Write(32 + 272, 10_500u);
        view.Write(32 + 276, 30u);
        view.Write(32 + 280, 16_667u);
        return view;
    }

    [Fact]
    public void RtssFpsAreReadForTheProcessOrItsNameAndRefusedWhenStaleOrForeign()
    {
        using var view = Applications();
        // 30 frames over 10_500 - 10_000 = 500 ticks give 60 FPS, and 16_667 reads as 16.667 ms.
        // The process matches by id 42 or by name, whatever the case.
        foreach (var reading in new[] { RtssFpsSource.ReadSnapshot(view, 42, "", 11_000), RtssFpsSource.ReadSnapshot(view, 0, "game.EXE", 11_000) })
            Assert.Equal((60d, 16.667, 10_500u), (reading.FramesPerSecond, reading.FrameTimeMilliseconds, reading.MeasurementEndTick));

        // At tick 14_000 the measurement ended 3_500 ticks earlier, which is past the limit,
        // whereas 500 at 11_000 is accepted.
        var stale = RtssFpsSource.ReadSnapshot(view, 42, "", 14_000);
        Assert.Equal(((double?)null, "En attente de nouvelles images du jeu (mesure RTSS périmée ou interrompue)."), (stale.FramesPerSecond, stale.Status));

        using var foreign = Applications(signature: 0x5254_5358);
        Assert.Equal("Données RTSS incompatibles ou en cours d’initialisation.", RtssFpsSource.ReadSnapshot(foreign, 42, "", 11_000).Status);
    }

    private static MemoryMappedViewAccessor Afterburner(DateTimeOffset polled)
    {
        (uint Gpu, uint Channel, float Value)[] entries = [(0, 0, 60), (0, 48, 10), (1, 0, 70), (1, 48, 95), (0xFFFF_FFFF, 48, 99)];
        const uint entrySize = 1324, gpuEntrySize = 780, end = 32 + 5 * entrySize;
        // The header holds header size 32, five entries, entry size, poll time in Unix seconds,
        // two GPUs and the GPU entry size.
        var view = Memory(end + 2 * gpuEntrySize, Mahm, 0x0002_0000, 32, 5, entrySize, (uint)polled.ToUnixTimeSeconds(), 2, gpuEntrySize);
        for (int index = 0; index < entries.Length; index++)
        {
            // Each entry has its value at +1300, its GPU index at +1316 and its channel at +1320.
            long data = 32 + index * entrySize + 1300;
            view.Write(data, entries[index].Value);
            view.Write(data + 16, entries[index].Gpu);
            view.Write(data + 20, entries[index].Channel);
        }
        // Only GPU 1 gets a device name, which is why GPU 0 reports null.
        view.WriteArray(end + gpuEntrySize + 520, Encoding.ASCII.GetBytes("Carte B"), 0, 7);
        return view;
    }

    [Fact]
    public void AfterburnerGivesTheBusiestOrChosenGpuAndRefusesStaleData()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        using var view = Afterburner(now.AddSeconds(-1));
        var busiest = MahmGpuTelemetrySource.ReadSnapshot(view, now, null, TimeSpan.FromSeconds(5));
        Assert.Equal((70d, 95d, "Carte B", 1), (busiest.TemperatureCelsius, busiest.UtilizationPercent, busiest.Device, busiest.GpuIndex));
        var chosen = MahmGpuTelemetrySource.ReadSnapshot(view, now, 0, TimeSpan.FromSeconds(5));
        Assert.Equal((60d, 10d, (string?)null, 0), (chosen.TemperatureCelsius, chosen.UtilizationPercent, chosen.Device, chosen.GpuIndex));

        using var old = Afterburner(now.AddSeconds(-10));
        // The data is 10 seconds old against a 5-second limit.
        var stale = MahmGpuTelemetrySource.ReadSnapshot(old, now, null, TimeSpan.FromSeconds(5));
        Assert.Equal((false, "Mesures MSI Afterburner périmées (surveillance arrêtée ou en pause)."), (stale.HasData, stale.Status));
    }

    [Fact]
    public void FpsHistorySummarizesNewMeasuresAndRestartsAfterAGapOrAnotherProcess()
    {
        var now = DateTimeOffset.UnixEpoch;
        var tracker = new FpsHistoryTracker(maxGap: TimeSpan.FromSeconds(5), clock: () => now);
        FpsReading Reading(double fps, uint tick) => new(fps, "", 1000 / fps, null, tick);

        Assert.True(tracker.Add(42, "game", Reading(60, 1000)));
        now += TimeSpan.FromSeconds(1);
        // Tick 1000 was already recorded, so this reading is not new.
        Assert.False(tracker.Add(42, "game", Reading(60, 1000)));
        Assert.True(tracker.Add(42, "game", Reading(90, 2000)));
        now += TimeSpan.FromSeconds(1);
        var summary = tracker.Observe(42, "game", Reading(30, 3000))!;
        // Samples 60, 90 and 30 at 0, 1 and 2 s give an average of 60, a low of 30, a high of 90
        // and a span of 2 s.
        Assert.Equal((3, TimeSpan.FromSeconds(2), 30d, 60d, 30d, 90d), (summary.Samples, summary.Span, summary.CurrentFps, summary.AverageFps, summary.LowestSecondFps, summary.HighestSecondFps));
        Assert.Equal(1000 / 30d, summary.WorstSampledFrameTimeMs);

        now += TimeSpan.FromSeconds(6);
        // Six seconds without data exceed the 5 s gap, so the history is dropped.
        Assert.Null(tracker.Summary());
        Assert.True(tracker.Add(42, "game", Reading(60, 4000)));
        Assert.Equal(1, tracker.Count);
        // A different process id restarts the history even with the same name and tick.
        Assert.True(tracker.Add(43, "game", Reading(60, 4000)));
        Assert.Equal(1, tracker.Count);
    }
}

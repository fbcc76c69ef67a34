/*
 * Publishes overlay text to RTSS through the same shared map, opened read-write on each Update.
 * Update skips the map when clearing text that was never published, hands the write to Write, and
 * turns a missing map or an access error into a status string; a missing map also resets
 * published. Dispose calls Update(null) while published stays set, up to three times with a 10 ms
 * pause between tries, and traces a warning if it is still set afterwards.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

/// <summary>Affiche un texte via RTSS, sans dépendance NuGet ni SDK propriétaire.</summary>
public sealed partial class RtssGamingOverlay : IGamingOverlay, IDisposable
{
    private readonly string mapName;
    private bool published;
    /// <summary>
    /// A distinct name for each instance, built from a GUID in 32-digit form without hyphens.
    /// </summary>
    private readonly string owner = "LanraRio-" + Guid.NewGuid().ToString("N");
    private string? lastFailure;

    public RtssGamingOverlay() : this("RTSSSharedMemoryV2") { }

    internal RtssGamingOverlay(string mapName) => this.mapName = mapName;

    public string Update(string? text)
    {
        if (text is null && !published)
            return "Overlay inactif.";

        try
        {
            using MemoryMappedFile file = MemoryMappedFile.OpenExisting(
                mapName, MemoryMappedFileRights.ReadWrite);
            using MemoryMappedViewAccessor view = file.CreateViewAccessor();
            string result = Write(view, text);
            lastFailure = null;
            return result;
        }
        catch (FileNotFoundException)
        {
            published = false;
            return "Overlay indisponible : lancez RTSS avec MSI Afterburner.";
        }
        catch (Exception exception) when (exception is
                UnauthorizedAccessException or
                IOException)
        {
            if (lastFailure != exception.GetType().Name)
                System.Diagnostics.Trace.TraceWarning(
                    "Publication de l’overlay RTSS impossible ({0}).",
                    exception.GetType().Name);
            lastFailure = exception.GetType().Name;
            return "Overlay inaccessible : vérifiez les droits de RTSS et d’LanraRio.";
        }
    }

    /// <summary>
    /// Writes ASCII truncated to capacity − 1 bytes so the terminating NUL fits; for example,
    /// "hello" with capacity 4 writes "hel" followed by 0.
    /// </summary>
    private static void WriteText(
        MemoryMappedViewAccessor view, long offset, string value, int capacity)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(value);
        int length = Math.Min(bytes.Length, capacity - 1);
        view.WriteArray(offset, bytes, 0, length);
        view.Write(offset + length, (byte)0);
    }

    public void Dispose()
    {
        for (int attempt = 0; published && attempt < 3; attempt++)
        {
            Update(null);
            if (published) Thread.Sleep(10);
        }

        if (published)
            System.Diagnostics.Trace.TraceWarning(
                "Impossible de libérer l’emplacement de l’overlay LanraRio dans RTSS.");
    }
}

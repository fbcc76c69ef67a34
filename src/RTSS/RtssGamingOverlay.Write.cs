/*
 * Checks that the view holds a compatible RTSS header, then finds the OSD entry whose owner field
 * matches owner, or else the first entry with an empty owner. When text is null it zeroes that
 * entry; otherwise it writes the text there. Each change bumps the frame counter at offset 32. The
 * published field and the returned message report the outcome.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

public sealed partial class RtssGamingOverlay
{
    // En-tête RTSS_SHARED_MEMORY : dwOSDEntrySize (20), dwOSDArrOffset (24), dwOSDArrSize (28), dwOSDFrame (32).
    // Entrée OSD : szOSD[256], szOSDOwner[256], puis szOSDEx[4096] à partir de la version 2.7.
    private const int OwnerOffset = 256, ExtendedOffset = 512, ShortLength = 256, ExtendedLength = 4096;

    internal string Write(MemoryMappedViewAccessor view, string? text)
    {
        string Incompatible()
        {
            published = false;
            return "Overlay indisponible : mémoire RTSS incompatible.";
        }
        // Header reads reach offset 32, so a view under 36 bytes is rejected. The high 16 bits of
        // the version word must equal 2.
        if (view.Capacity < 36 || view.ReadUInt32(0) != ('R' << 24 | 'T' << 16 | 'S' << 8 | 'S') ||
            (view.ReadUInt32(4) >> 16) != 2)
            return Incompatible();
        uint version = view.ReadUInt32(4), entrySize = view.ReadUInt32(20),
            entriesOffset = view.ReadUInt32(24), entries = view.ReadUInt32(28);
        // The sum is computed in ulong so that entrySize times entries cannot wrap. Each entry
        // must be large enough to hold the owner field.
        if (entrySize < ExtendedOffset || entriesOffset < 36 || entries > 4096 ||
            entriesOffset + (ulong)entrySize * entries > (ulong)view.Capacity)
            return Incompatible();

        // The trailing NUL makes the match exact, so an owner field that only begins with owner
        // does not match.
        byte[] ownerBytes = Encoding.ASCII.GetBytes(owner + "\0");
        var current = new byte[ownerBytes.Length];
        long? slot = null, free = null;
        for (uint index = 1; index < entries && slot is null; index++) // l’entrée 0 appartient à RTSS.
        {
            long entry = entriesOffset + (long)index * entrySize;
            view.ReadArray(entry + OwnerOffset, current, 0, current.Length);
            if (current.AsSpan().SequenceEqual(ownerBytes)) slot = entry;
            else if (current[0] == 0) free ??= entry;
        }

        if (text is null)
        {
            published = false;
            if (slot is not { } held) return "Overlay retiré.";
            int cleared = (int)Math.Min(entrySize, ExtendedOffset + ExtendedLength);
            view.WriteArray(held, new byte[cleared], 0, cleared);
            view.Write(32, unchecked(view.ReadUInt32(32) + 1));
            return "Overlay retiré.";
        }

        if ((slot ?? free) is not { } position)
        {
            published = false;
            return "Overlay indisponible : aucun emplacement RTSS libre.";
        }

        if (slot is null) WriteText(view, position + OwnerOffset, owner, ShortLength);
        // The 4096-byte extended field is used only from version 2.7 and only if the entry can
        // hold it; otherwise the 256-byte field is used.
        if (version >= 0x0002_0007 && entrySize >= ExtendedOffset + ExtendedLength)
            WriteText(view, position + ExtendedOffset, text, ExtendedLength);
        else
            WriteText(view, position, text, ShortLength);
        view.Write(32, unchecked(view.ReadUInt32(32) + 1));
        published = true;
        return "Overlay RTSS actif.";
    }
}

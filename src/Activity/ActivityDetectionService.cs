/*
 * Defines the contract for reading the foreground activity, an enum of detection kinds, and Win32
 * interop bindings for cursor position, the foreground window and its owning process, window
 * bounds, class name and style, power status, and memory status.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LanraRio.Activity;

public interface IActivitySource
{
    ForegroundActivity Read();
}

public enum ActivityDetection
{
    /// <summary>
    /// None is the zero value, so an unset field of this type reads as None.
    /// </summary>
    None,
    Manual,
    Profile,
    ProcessList,
    MeasuredGame
}

internal static class Native
{
    [DllImport("user32")]
    public static extern bool GetCursorPos(out POINT p);

    [DllImport("user32")]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// The return value is the owning thread id; the process id comes back through the out
    /// parameter.
    /// </summary>
    [DllImport("user32")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32")]
    public static extern bool GetWindowRect(nint h, out RECT r);

    /// <summary>
    /// n is the capacity of the StringBuilder in characters; the return is the count of characters
    /// copied, and 0 means failure.
    /// </summary>
    [DllImport("user32", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint h, StringBuilder s, int n);

    [DllImport("user32")]
    public static extern int GetWindowLong(nint h, int i);

    [DllImport("user32")]
    public static extern int SetWindowLong(nint h, int i, int v);

    [DllImport("kernel32")]
    public static extern bool GetSystemPowerStatus(out PWR p);

    [DllImport("kernel32")]
    public static extern bool GlobalMemoryStatusEx(ref MEM m);

    /// <summary>
    /// Len must be set to the struct's size before it is passed by ref to GlobalMemoryStatusEx.
    /// </summary>
    public struct MEM
    {
        public uint Len;
        public uint Load;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    public struct POINT
    {
        public int X;
        public int Y;
    }

    public struct PWR
    {
        public byte AC;
        public byte Flag;
        /// <summary>
        /// Battery percentage from 0 to 100, where 255 means unknown.
        /// </summary>
        public byte Pct;
        public byte Res;
        public int Life;
        public int Full;
    }

    public struct RECT
    {
        public int L;
        public int T;
        public int R;
        public int B;
    }
}

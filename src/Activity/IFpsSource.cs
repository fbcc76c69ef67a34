/*
 * A frame-rate reading is taken for a process given by both its id and its name.
 */
namespace LanraRio.Activity;

public interface IFpsSource { FpsReading Read(int processId, string processName); }

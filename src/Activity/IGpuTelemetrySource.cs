/*
 * A GPU telemetry reading is taken on demand through a single Read call.
 */
namespace LanraRio.Activity;

public interface IGpuTelemetrySource { GpuTelemetry Read(); }

/*
 * Builds a predicate that counts a foreground activity as a game only when it has a positive
 * process id and is not LanraRio itself.
 */
namespace LanraRio.Telemetry;

public static class GameRecognition
{
    public static Func<ForegroundActivity, bool> MeasuredByRtss(
        IFpsSource fps,
        Func<ForegroundActivity, bool>? extraCondition = null)
    {
        // The FPS source must also report a positive frame rate, and any extra condition must
        // pass. A missing extra condition counts as true.
        return activity => activity.ProcessId > 0 &&
                           !activity.IsLanraRio &&
                           fps.Read(activity.ProcessId, activity.ProcessName).FramesPerSecond is > 0 &&
                           (extraCondition?.Invoke(activity) ?? true);
    }
}

namespace LanraRio;

/// <summary>Resultat compact calcule sur une fenetre de frame-times reels.</summary>
public sealed record FpsWindowSummary(
    int Samples,
    TimeSpan Span,
    double CurrentFps,
    double AverageFps,
    double LowestSecondFps,
    double HighestSecondFps,
    double? CurrentFrameTimeMs,
    double? WorstSampledFrameTimeMs,
    string Label)
{
    /// <summary>
    /// Shown instead of a figure, since per-second averages cannot yield a 1 % low.
    /// </summary>
    public const string OnePercentLowStatus = "1 % low indisponible : RTSS ne fournit ici qu’une moyenne par seconde.";

    // La source ne simule pas une valeur "1 percentile" a partir de mesures par seconde.
    public double? OnePercentLowFps => null;
}

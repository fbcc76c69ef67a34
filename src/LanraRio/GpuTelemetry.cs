namespace LanraRio;

/// <summary>Etat prudent d'un capteur GPU externe.</summary>
public sealed record GpuTelemetry(
    double? TemperatureCelsius,
    double? UtilizationPercent,
    string? Device,
    int? GpuIndex,
    DateTimeOffset? PolledAt,
    string Source,
    string Status)
{
    /// <summary>Vrai seulement si au moins une vraie mesure est disponible.</summary>
    public bool HasData => TemperatureCelsius is not null || UtilizationPercent is not null;
}

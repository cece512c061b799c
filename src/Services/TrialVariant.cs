namespace pridevio.Services;

/// <summary>
/// Что показывать о пробном периоде (<see cref="TrialView.Variant"/>): ничего,
/// отсчёт активного пробного периода или его окончание.
/// </summary>
public enum TrialVariant
{
    None,
    Active,
    Ended,
}

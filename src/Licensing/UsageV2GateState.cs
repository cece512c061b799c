namespace pridevio.Licensing;

/// <summary>Состояние выката «usage v2» в процессе: взведён, пауза после отката, закрыт до перезапуска.</summary>
public enum UsageV2GateState
{
    Armed,
    Cooldown,
    Closed,
}

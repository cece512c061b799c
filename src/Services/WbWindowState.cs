namespace pridevio.Services;

/// <summary>Состояние окна WB Point: не запущено, запущено в фоне, на переднем плане.</summary>
public enum WbWindowState
{
    NotRunning,
    NotForeground,
    Foreground
}

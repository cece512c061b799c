namespace pridevio.Services;

/// <summary>Вид текста экрана WB после гигиены (WbUiText.Classify).</summary>
public enum WbUiTextKind
{
    Skip,
    Alert,
    Message,
    Label
}

namespace pridevio;

public sealed partial class MainWindow
    {
    }

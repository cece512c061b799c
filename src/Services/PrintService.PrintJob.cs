namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        private readonly partial record struct PrintJob;
    }
}

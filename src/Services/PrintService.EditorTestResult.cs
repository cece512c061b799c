/*
 * Carries an editor test's outcome: a success flag and error text.
 */
namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        internal readonly record struct EditorTestResult(bool Success, string Error);
    }
}

/*
 * Records how one print attempt ended, with the mode, fallback and printer settings used.
 */
namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        /// <summary>
        /// Only Success and Error are required; Mode defaults to an empty string and every other
        /// field to its default.
        /// </summary>
        private record struct PrintExecutionResult(
            bool Success,
            string Error,
            string Mode          = "",
            string Fallback      = default,
            bool? Date           = default,
            int? Density         = default,
            int? Speed           = default,
            string Tone          = default,
            PrintSteps Steps     = default,
            PrintPlacement Placement = default);
    }
}

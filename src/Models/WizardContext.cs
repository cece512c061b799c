/*
 * Carries the choices a setup wizard collects: license, printer, test print, capture area and
 * profile. WizardResult pairs them with whether the wizard finished.
 */
using System.Drawing;

namespace pridevio.Models
{
    public sealed class WizardContext
    {
        public string LicenseKey { get; set; }
        public bool LicenseActivated { get; set; }
        public string SelectedPrinter { get; set; }
        public bool TestPrintCompleted { get; set; }
        public Rectangle? CaptureArea { get; set; }
        public bool CaptureAreaSelected { get; set; }
        public ProfileType SelectedProfile { get; set; }
    }

    public sealed class WizardResult
    {
        public bool Completed { get; set; }
        /// <summary>
        /// Context starts as a new object, so it can be read even when Completed is false.
        /// </summary>
        public WizardContext Context { get; set; } = new WizardContext();
    }
}

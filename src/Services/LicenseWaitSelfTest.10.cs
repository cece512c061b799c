using System.Text.Json;
using pridevio.Helpers;

namespace pridevio.Services;

internal static partial class LicenseWaitSelfTest
{
}

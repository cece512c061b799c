#nullable enable

namespace pridevio.Services.Usage;

internal static partial class UsageSelfTest
{
}

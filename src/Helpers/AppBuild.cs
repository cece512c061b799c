using System.Reflection;

namespace pridevio.Helpers;

/// <summary>
/// Единственный источник версии приложения: из манифеста сборки
/// (&lt;Version&gt; в .csproj). Резерв «?» — если атрибута нет.
/// </summary>
public static class AppBuild
{
    private static string? s_informational;

    public static string Informational => s_informational ??= ReadInformational();

    private static string ReadInformational() =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "?";
}

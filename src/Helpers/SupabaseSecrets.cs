namespace pridevio.Helpers;

/// <summary>
/// Адрес и ключ бэкенда. В этой сборке встроенных значений нет: они берутся из переменных
/// окружения (SUPABASE_GATEWAY_URL, SUPABASE_URL, SUPABASE_ANON_KEY), которые задаёт
/// окружение или файл .env (<see cref="EnvLoader"/>).
/// </summary>
public static class SupabaseSecrets
{
    /// <summary>Без SUPABASE_URL — тот же адрес-заглушку, что и у шлюза (SupabaseService).</summary>
    public static string GetProjectUrl() =>
        Environment.GetEnvironmentVariable("SUPABASE_URL") is { Length: > 0 } url ? url : "https://api.site.example";

    public static string GetAnonKey() => Environment.GetEnvironmentVariable("SUPABASE_ANON_KEY") ?? string.Empty;

    /// <summary>Встроенных значений нет, поэтому окружение не меняется.</summary>
    public static void ApplyAsEnvironmentVariables()
    {
    }
}

/*
 * Makes sure SUPABASE_URL and SUPABASE_ANON_KEY are set in the process environment, doing the work
 * once per process. If either is missing, it scans nearby .env files for
 * SetEnvironmentVariable("NAME","value") lines and copies any variable that is still unset. It
 * stops at the first file that completes both keys, and if no file does, it calls
 * SupabaseSecrets.ApplyAsEnvironmentVariables.
 */
using System.Text.RegularExpressions;

namespace pridevio.Helpers;
internal static class EnvLoader {
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Matches only the exact form with no space after the comma, and the value cannot contain a
    /// double quote.
    /// </summary>
    private static readonly Regex SetEnvPattern = new(@"SetEnvironmentVariable\(\""(?<name>[^\""]+)\"",""(?<value>[^\""]*)\""", RegexOptions.Compiled);
    private static bool _initialized;

    public static void EnsureSupabaseEnvironment() {
        lock (SyncRoot) {
            if (_initialized) return;
            // The flag is set before any work, so a later call returns at once even if this one
            // throws part-way.
            _initialized = true;

            var supabaseUrl = Environment.GetEnvironmentVariable("SUPABASE_URL");
            var supabaseAnonKey = Environment.GetEnvironmentVariable("SUPABASE_ANON_KEY");
            if (HasSupabaseConfig(supabaseUrl, supabaseAnonKey)) return;

            foreach (var candidate in EnumerateCandidateFiles()) {
                if (!File.Exists(candidate)) continue;

                foreach (var line in File.ReadLines(candidate)) {
                    var match = SetEnvPattern.Match(line);
                    if (!match.Success) continue;

                    var name = match.Groups["name"].Value;
                    var value = match.Groups["value"].Value;
                    // Empty values are skipped, and variables that are already set win, so the
                    // real environment and earlier files take precedence.
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value)) continue;
                    if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name))) continue;

                    Environment.SetEnvironmentVariable(name, value);
                }

                supabaseUrl = Environment.GetEnvironmentVariable("SUPABASE_URL");
                supabaseAnonKey = Environment.GetEnvironmentVariable("SUPABASE_ANON_KEY");
                if (HasSupabaseConfig(supabaseUrl, supabaseAnonKey)) break;
            }

            if (!HasSupabaseConfig(supabaseUrl, supabaseAnonKey)) {
                SupabaseSecrets.ApplyAsEnvironmentVariables();
            }
        }
    }

    private static IEnumerable<string> EnumerateCandidateFiles() {
        var current = AppContext.BaseDirectory;
        // Yields the base directory and up to five parents, six paths in all, and stops early at
        // the root, where a directory is its own parent. The current directory comes last and may
        // repeat one of those paths, which is harmless because variables already set are skipped.
        for (var i = 0; i < 6; i++) {
            yield return Path.Combine(current, ".env");
            var parent = Path.GetFullPath(Path.Combine(current, ".."));
            if (string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
            current = parent;
        }

        var cwd = Directory.GetCurrentDirectory();
        if (!string.IsNullOrWhiteSpace(cwd))
            yield return Path.Combine(cwd, ".env");
    }

    private static bool HasSupabaseConfig(string? url, string? anonKey) =>
        !string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(anonKey);
}

using System;
using System.Linq;

namespace pridevio.Models
{
    public sealed class UpdateInfo
    {
        /// <summary>
        /// Versiunea oficială, ex: "2.4.0"
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; } = "1.0.0";

        /// <summary>
        /// Sufix opțional al versiunii de pe server, ex: "BETA-f581b16".
        /// Dacă <see cref="Version"/> (X.Y.Z) este aceeași cu aplicația locală,
        /// iar sufixul server diferă de <see cref="VersionSuffix"/>, check-for-update raportează update.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("serverVersionSuffix")]
        public string ServerVersionSuffix { get; set; } = "";

        /// <summary>
        /// Sufix opțional al versiunii locale, ex: "BETA-f581b16".
        /// </summary>
        private static string _versionSuffix;
        public static string VersionSuffix
        {
            get => _versionSuffix ?? "";
            set => _versionSuffix = value;
        }

        /// <summary>
        /// Versiunea completă, afișabilă: "2.4.0-BETA-f581b16" sau "2.4.0".
        /// </summary>
        public static string FullVersionString =>
            !string.IsNullOrWhiteSpace(VersionSuffix) ? CurrentVersion + "-" + VersionSuffix : CurrentVersion;

        private static string _currentVersion;
        public static string CurrentVersion
        {
            get => _currentVersion
                ?? (_currentVersion = typeof(UpdateInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        }

        [System.Text.Json.Serialization.JsonPropertyName("releaseNotes")]
        public string ReleaseNotes { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("json_url")]
        public string JsonUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("is_required")]
        public bool IsRequired { get; set; }

        /// <summary>
        /// SHA-256 al fișierului.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("expectedSha256")]
        public string ExpectedSha256 { get; set; }

        /// <summary>
        /// Mărimea fișierului în bytes.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("expectedFileSize")]
        public long ExpectedFileSize { get; set; }

        /// <summary>
        /// <c>true</c> dacă versiunea din manifest este strict mai nouă decât <see cref="CurrentVersion"/>
        /// (semver); la numere egale, contează și sufixul: un sufix nou (ex. <c>RELEASE-…</c> după <c>BETA-…</c>)
        /// face update-ul să apară — util când dai upload la un build nou fără a schimba <c>X.Y.Z</c>.
        /// </summary>
        public bool IsNewer()
        {
            if (!System.Version.TryParse(Norm(Version), out var a))
                return false;
            if (!System.Version.TryParse(Norm(CurrentVersion), out var b))
                return false;

            var cmp = a.CompareTo(b);
            if (cmp != 0)
                return cmp > 0;

            return CompareSuffix(ServerVersionSuffix, VersionSuffix) > 0;
        }

        private static string Norm(string v)
        {
            var parts = (v ?? "0").Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
            while (parts.Count < 4)
                parts.Add("0");

            return string.Join('.', parts.Take(4));
        }

        /// <summary>
        /// >0 înseamnă că <paramref name="a"/> e „mai nou” decât <paramref name="b"/> la aceeași X.Y.Z.
        /// Fără sufix = release. Sufix gol e mai nou decât orice sufix nenul; două sufixuri nenule se compară ordinal (case-insensitive).
        /// </summary>
        private static int CompareSuffix(string a, string b)
        {
            var wrA = string.IsNullOrWhiteSpace(a);
            var wrB = string.IsNullOrWhiteSpace(b);
            if (wrA && wrB)
                return 0;

            if (wrA)
                return 1;

            if (wrB)
                return -1;

            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using pridevio.Models;
using pridevio.Services;

namespace pridevio.Helpers;

/// <summary>
/// Тонкий фасад диагностики: форматирование значений, скраб путей пользователя,
/// лог ошибочных веток, короткие хеши. Сам транспорт — <see cref="AsyncFileLogger"/>.
/// Запись событий делает ранний выход, если отладочный лог выключен.
/// </summary>
public static class DiagLog
{
    /// <summary>Глобальный переключатель = состояние логгера привязки (AppSettings.DebugLog).</summary>
    public static bool Enabled => AsyncFileLogger.Enabled;

    /// <summary>Запись события с уже заполненными <see cref="DiagFields"/>.</summary>
    public static void Event(string evt, DiagFields fields) => Event(evt, fields.ToString());

    /// <summary>Запись события с пользовательской строкой полей (вызывающий не обязан писать первый токен).</summary>
    public static void Event(string evt, string fields)
    {
        if (!Enabled) return;
        WbMonitorService.LogWbError(string.IsNullOrEmpty(fields) ? evt : $"{evt} | {ScrubUserPaths(fields)}");
    }

    /// <summary>Корни профилей пользователя (канон + env-путь вместо имени профиля), а не имя профиля отдельно.</summary>
    private static readonly (string Canonical, string EnvPath)[] s_profileRoots = BuildProfileRoots();

    /// <summary>Прочие профили (другой пользователь на машине): хвосты вида `Users\Name\...`.</summary>
    private static readonly Regex s_otherProfile =
        new(@"([A-Za-z]:[\\/]Users[\\/])[^\\/""|\r\n]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static (string Canonical, string EnvPath)[] BuildProfileRoots()
    {
        var roots = new List<(string Canonical, string EnvPath)>();
        foreach (var (folder, env) in new[]
        {
            (Environment.SpecialFolder.LocalApplicationData, "%LOCALAPPDATA%"),
            (Environment.SpecialFolder.ApplicationData, "%APPDATA%"),
            (Environment.SpecialFolder.UserProfile, "%USERPROFILE%")
        })
        {
            var root = (Environment.GetFolderPath(folder) ?? string.Empty).TrimEnd('\\');
            if (root.Length > 0) roots.Add((root, env));
        }
        return roots.ToArray();
    }

    /// <summary>Маскирует пути пользователя: корни профиля → env-переменная, прочие профили → `*`.</summary>
    internal static string ScrubUserPaths(string text)
    {
        // Быстрый выход без аллокаций: в обычной строке пути уже в env-форме или их нет.
        var hit = false;
        foreach (var (canonical, _) in s_profileRoots)
        {
            if (text.Contains(canonical, StringComparison.OrdinalIgnoreCase) ||
                text.Contains(canonical.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                hit = true;
                break;
            }
        }
        if (!hit && text.IndexOf("Users", StringComparison.OrdinalIgnoreCase) < 0) return text;

        // Канонический корень профиля → переменная окружения (пути живут в профиле пользователя:
        // кэши, LocalState, браузер; отладочный лог не должен его раскрывать).
        // Граница обязательна: префикс более длинного имени каталога профиля маскировать нельзя.
        foreach (var (canonical, env) in s_profileRoots)
        {
            text = text.Replace(canonical + "\\", env + "\\", StringComparison.OrdinalIgnoreCase);
            text = text.Replace(canonical.Replace('\\', '/') + "/", env + "/", StringComparison.OrdinalIgnoreCase);
            text = Regex.Replace(text, Regex.Escape(canonical) + @"(?=$|[""\s|])", env.Replace("$", "$$"),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // Любой иной профиль (другой пользователь машины): имя профиля → `*`, хвост оставляем.
        return s_otherProfile.Replace(text, "$1*");
    }

    /// <summary>SHA256 хеш-префикс для коррелируемых идентификаторов.</summary>
    public static string ShortHash(string value, int hexChars)
    {
        if (string.IsNullOrEmpty(value)) return "-";
        var bytes = Encoding.UTF8.GetBytes("numberries-diag:" + value);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
            .ToLowerInvariant()[..Math.Clamp(hexChars, 4, 64)];
    }

    /// <summary>Возраст метки (Environment.TickCount64) в секундах. Ноль трактуется как «нет метки».</summary>
    public static string TicksToAgeSeconds(long ticks)
    {
        if (ticks <= 0) return "-";
        return ((Environment.TickCount64 - ticks) / 1000).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Локальный часовой пояс как ±HH:mm для строки old_session (даты в логе naive-локальные).</summary>
    public static string TimeZoneOffset()
    {
        var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
        return (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Время загрузки ОС (now − Environment.TickCount64), локальное,
    /// в том же формате, что и old_session.</summary>
    public static string OsBootTime()
    {
        var boot = DateTime.Now.AddMilliseconds(-Environment.TickCount64);
        return boot.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Лог ошибочной ветки: тип и сообщение исключения.</summary>
    public static void Error(string where, Exception ex) => Error(where, ex.GetType().Name, ex.Message);

    /// <summary>Лог ошибки: тип и сообщение (Truncate 300). Пишет только под DebugLog=1.</summary>
    public static void Error(string where, string type, string message)
    {
        if (!Enabled) return;
        Event("ERROR", new DiagFields().Add("where", where).Add("type", type).Add("msg", Truncate(message, 300)));
    }

    /// <summary>Нормализует значение до безопасного атома для строки key=value: значения с пробелами,
    /// кавычками, '=' или '|' берутся в кавычки, переводы строк и табуляции заменяются пробелом.
    /// Пустое значение → «-».</summary>
    public static string Value(string value)
    {
        if (string.IsNullOrEmpty(value)) return "-";
        var needsQuote = false;
        foreach (var ch in value)
        {
            if (ch is ' ' or '\t' or '\n' or '\r' or '"' or '=' or '|') { needsQuote = true; break; }
        }

        if (!needsQuote) return value;

        var sb = new StringBuilder(value.Length + 2);
        sb.Append('"');
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\t' or '\n' or '\r': sb.Append(' '); break;
                case '"': sb.Append("\\\""); break;
                default: sb.Append(ch); break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>Маска всех символов, кроме последних четырёх («****5678»).
    /// Значения длиной до четырёх символов возвращаются как есть.</summary>
    public static string Mask(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (value.Length > 4) return new string('*', value.Length - 4) + value[^4..];
        return value;
    }

    /// <summary>Событийное поле времени местного «ЧЧ:мм:сс» из метки Environment.TickCount64.</summary>
    public static string TicksToClock(long ticks)
    {
        if (ticks <= 0) return "-";
        var age = Environment.TickCount64 - ticks;
        var when = DateTime.Now.AddMilliseconds(-age);
        return when.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>Профиль по значению enum в коротком атоме (wb/ozon/yandex/...).</summary>
    public static string ProfileCode(ProfileType profile) => profile switch
    {
        ProfileType.Wildberries => "wb",
        ProfileType.Ozon => "ozon",
        ProfileType.YandexMarket => "yandex",
        ProfileType.Avito => "avito",
        ProfileType.Manual => "manual",
        _ => "none"
    };

    /// <summary>Обрезает текст с многоточием.</summary>
    public static string Truncate(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return text.Length > max ? text[..max] + "…" : text;
    }
}

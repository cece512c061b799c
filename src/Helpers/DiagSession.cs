using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using pridevio.Models;

namespace pridevio.Helpers;

/// <summary>
/// Файл состояния последней сессии (diag_session.txt в папке данных приложения).
/// Если при очередном старте в файле не отмечено чистое завершение, прошлая сессия
/// не дошла до MarkCleanExit: процесс убили снаружи или он упал.
/// </summary>
public static class DiagSession
{
    private static string FilePath => Path.Combine(AppSettings.AppDataFolder, "diag_session.txt");

    private const string StateKey = "state";
    private const string StateRunning = "running";
    private const string StateClean = "clean";

    /// <summary>
    /// Отметка начала прогона. Возвращает статус ПРОШЛОЙ сессии:
    /// "1" = прошлая сессия отмечена как чисто завершённая, "0" = не отмечена,
    /// "-" = файл состояния ещё не содержит ни одной сессии.
    /// cachedPvz — PVZ-ключ прошлой сессии до перезаписи.
    /// </summary>
    public static string BeginSession(out string? cachedPvz)
    {
        lock (s_lock)
        {
            var values = Read();
            cachedPvz = values.TryGetValue(PvzKey, out var pvz) ? pvz : null;
            var status = values.TryGetValue(StateKey, out var state) ? (state == StateClean ? "1" : "0") : "-";

            values[StateKey] = StateRunning;
            values["pid"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
            values["started"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Write(values);
            return status;
        }
    }

    /// <summary>Отметка чистого завершения; пишется только при включённом отладочном логе.</summary>
    public static void MarkCleanExit()
    {
        if (!DiagLog.Enabled) return;
        lock (s_lock)
        {
            var values = Read();
            values[StateKey] = StateClean;
            Write(values);
        }
    }

    private const string PvzKey = "pvz";

    /// <summary>Запоминает хеш ПВЗ текущей сессии; следующая сессия получит его из BeginSession.
    /// Пишет только при включённом отладочном логе и только при изменении значения.</summary>
    public static void RememberPvz(string pvzHash)
    {
        if (!DiagLog.Enabled || string.IsNullOrEmpty(pvzHash) || pvzHash == "-") return;
        lock (s_lock)
        {
            var values = Read();
            if (values.TryGetValue(PvzKey, out var cached) && cached == pvzHash) return;
            values[PvzKey] = pvzHash;
            Write(values);
        }
    }

    private static Dictionary<string, string> Read()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(FilePath)) return result;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var eq = line.IndexOf('=');
                if (eq > 0) result[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        catch
        {
            // чтение файла сессии не должно рушить приложение
        }
        return result;
    }

    private static void Write(Dictionary<string, string> values)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.AppDataFolder);
            File.WriteAllLines(FilePath, System.Linq.Enumerable.Select(values,
                pair => pair.Key + "=" + pair.Value));
        }
        catch
        {
            // запись файла сессии не должна рушить приложение
        }
    }

    private static readonly object s_lock = new();
}

/*
 * Turns a license, its checked state and the current time into a TrialView: an active-trial
 * countdown, an ended notice or nothing, plus whether the one-to-three-day reminder is due. The
 * reminder appears at most once per day count. The caller reads the last shown count with
 * ReadShownDaysLeft, passes it to Evaluate and, after showing the reminder, stores the new count
 * with WriteShownDaysLeft in trial_notice.json. TrialPrices supplies the monthly and yearly prices
 * for the pay button and falls back to defaults when the license has none.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using pridevio.Models;
using pridevio.Licensing;

namespace pridevio.Services;

/// <summary>
/// Что показать при триале: активный пробный период или его окончание.
/// </summary>
/// <param name="DaysLeft">сколько полных дней осталось, когда Variant — Active.</param>
/// <param name="ExpiresAtUtc">момент окончания триала в UTC, если известен, иначе — null.</param>
/// <param name="ShowReminder">показать напоминание за 1–3 дня, если оно ещё не показывалось для этого числа дней.</param>
public readonly record struct TrialView(
    TrialVariant Variant,
    int DaysLeft,
    DateTime? ExpiresAtUtc,
    bool ShowReminder);

/// <summary>
/// Решение, как показывать триал. <see cref="Evaluate"/> возвращает что-либо, кроме None,
/// только при <see cref="License.IsTrial"/> = <c>true</c>.
/// </summary>
public static class TrialNotice
{
    /// <summary>
    /// Сколько полных дней до <paramref name="expiresAt"/> осталось на <paramref name="nowUtc"/>.
    /// Неполный день округляется вверх; отрицательных значений нет.
    /// </summary>
    public static int DaysLeft(DateTime expiresAt, DateTime nowUtc)
    {
        // Both sides are converted to UTC first, so mixing local and UTC inputs does not shift the
        // result; for example, 2.1 days gives 3, 0.5 gives 1, and zero or a past expiry gives 0.
        double days = (ToUtc(expiresAt) - ToUtc(nowUtc)).TotalDays;
        return days <= 0 ? 0 : (int)Math.Ceiling(days);
    }

    /// <summary>
    /// Состояние показа триала по лицензии, состоянию проверки и текущему времени.
    /// Срок берётся из состояния, а если его нет — из лицензии.
    /// </summary>
    public static TrialView Evaluate(
        License? license,
        LicenseStateKind kind,
        DateTime? stateExpiresAt,
        DateTime nowUtc,
        int? shownDaysLeft = null)
    {
        // A null license and a non-trial license both land here, so only trial licenses ever
        // produce a notice.
        if (license?.IsTrial != true)
        {
            return new TrialView(TrialVariant.None, 0, null, false);
        }

        // The state's expiry takes precedence over the license's, and the result is converted to
        // UTC so later comparisons use one clock.
        DateTime? expiresAt = (stateExpiresAt ?? license.ExpiresAt) is { } raw
            ? ToUtc(raw)
            : null;
        // The offline states are grouped with ActiveOnline, so the countdown continues in them too.
        bool trialActive = kind is LicenseStateKind.ActiveOnline or LicenseStateKind.ActiveOffline or LicenseStateKind.OfflineGrace;
        if (trialActive)
        {
            // Without a known expiry there is nothing to count down, so nothing is shown even
            // though the trial is active.
            if (expiresAt is not { } expires)
            {
                return new TrialView(TrialVariant.None, 0, null, false);
            }

            int daysLeft = DaysLeft(expires, nowUtc);
            // Example: with 2 days left and a stored count of 3 the reminder shows, with a stored
            // count of 2 it does not, and at 0 or 4 days it never shows.
            bool showReminder = daysLeft is >= 1 and <= 3 && daysLeft != shownDaysLeft;
            return new TrialView(TrialVariant.Active, daysLeft, expiresAt, showReminder);
        }

        // Expired always maps to Ended, even when no expiry date is known.
        if (kind == LicenseStateKind.Expired)
        {
            return new TrialView(TrialVariant.Ended, 0, expiresAt, false);
        }

        // A revoked trial counts as Ended only once its expiry has passed; revocation before
        // expiry, or with no expiry, shows nothing.
        if (kind == LicenseStateKind.Revoked && expiresAt is { } ended && ended <= ToUtc(nowUtc))
        {
            return new TrialView(TrialVariant.Ended, 0, expiresAt, false);
        }

        // Any other state shows nothing but still passes the expiry along.
        return new TrialView(TrialVariant.None, 0, expiresAt, false);
    }

    /// <summary>
    /// Текст кнопки оплаты по шаблону <c>format</c> (<c>{0}</c> — цена в месяц, <c>{1}</c> — в год)
    /// с ценами из лицензии (<see cref="TrialPrices"/>).
    /// </summary>
    public static string PayButtonText(string format, CultureInfo culture, License license) =>
        string.Format(culture, format, TrialPrices.Monthly(license), TrialPrices.Yearly(license));

    /// <summary>
    /// Число дней, для которого напоминание уже показано; null, если файла нет или он не читается.
    /// </summary>
    public static int? ReadShownDaysLeft(string folder)
    {
        try
        {
            string file = Path.Combine(folder, "trial_notice.json");
            if (!File.Exists(file))
            {
                return null;
            }

            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(file));
            // A missing property, a non-integer value or malformed JSON all read as null, which
            // Evaluate treats as no reminder shown yet.
            return json.RootElement.TryGetProperty("shownDaysLeft", out JsonElement value) &&
                   value.TryGetInt32(out int days)
                ? days
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Записать число дней, для которого показано напоминание. Ошибки игнорируются.</summary>
    public static void WriteShownDaysLeft(string folder, int daysLeft)
    {
        try
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "trial_notice.json");
            string temp = file + ".tmp"; // запись во временный файл и замена целиком
            File.WriteAllText(temp, "{\"shownDaysLeft\":" + daysLeft.ToString(CultureInfo.InvariantCulture) + "}",
                new UTF8Encoding(false));
            // The JSON is fully written to the temporary file before that file replaces the
            // target.
            File.Move(temp, file, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>Привести время к UTC; время без указания вида считается UTC.</summary>
    private static DateTime ToUtc(DateTime value) =>
        value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
}

/// <summary>
/// Цены подписки из данных лицензии с запасными значениями по умолчанию.
/// </summary>
public static class TrialPrices
{
    /// <summary>
    /// Логическое значение из JsonElement: true/false, иначе — null.
    /// </summary>
    internal static bool? ReadFlag(JsonElement? element) =>
        element?.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };

    /// <summary>
    /// Accepts only a whole, positive JSON number within int range; for example, 290 and 290.0 give
    /// 290, while 290.5, 0, -1, a string or a missing element give null.
    /// </summary>
    internal static int? Read(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Number } value ||
            !value.TryGetDecimal(out decimal number) ||
            number != decimal.Truncate(number) ||
            number <= 0 ||
            number > int.MaxValue)
        {
            return null;
        }

        return (int)number;
    }

    /// <summary>
    /// Перенести в <paramref name="target"/> цены из новой лицензии, а если их нет — из предыдущей.
    /// </summary>
    internal static void KeepLast(License target, License fresh, License? previous)
    {
        // Each price falls back separately, so a fresh license with only a monthly price keeps the
        // previous yearly price; a non-positive price counts as missing.
        int? monthly = Valid(fresh?.PriceMonthlyRub) ?? Valid(previous?.PriceMonthlyRub);
        int? yearly = Valid(fresh?.PriceYearlyRub) ?? Valid(previous?.PriceYearlyRub);
        target.PriceMonthlyRub = monthly;
        target.PriceYearlyRub = yearly;
    }

    /// <summary>
    /// Цена, если она положительна, иначе — null.
    /// </summary>
    private static int? Valid(int? value) => value > 0 ? value : null;

    /// <summary>Цены из лицензии; значения по умолчанию, если цены не заданы.</summary>
    public static int Monthly(License license) => Valid(license?.PriceMonthlyRub) ?? 290;

    /// <summary>
    /// Follows the same rule as Monthly: a missing or non-positive price falls back to 2900.
    /// </summary>
    public static int Yearly(License license) => Valid(license?.PriceYearlyRub) ?? 2900;
}

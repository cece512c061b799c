namespace pridevio.Services;

/// <summary>
/// Понятный текст статуса товара из базы WB для строки состояния и лога. Неизвестный статус
/// показывается как есть, пустой — как «без статуса».
/// </summary>
public static class WbStatusText
{
    public static string Describe(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return "без статуса";
        if (string.Equals(status, WbAcceptedItem.StatusReady, StringComparison.OrdinalIgnoreCase)) return "на складе";
        if (string.Equals(status, WbAcceptedItem.StatusWithoutStatus, StringComparison.OrdinalIgnoreCase)) return "без статуса";
        if (string.Equals(status, WbAcceptedItem.StatusNeedToReaccept, StringComparison.OrdinalIgnoreCase)) return "нужна переприёмка";
        if (Has(status, "COURIER")) return "курьерский";
        if (Has(status, "RECIEVED") || Has(status, "RECEIVED")) return "выдан";
        if (Has(status, "DECLINED")) return "отказ";
        if (Has(status, "CANCEL")) return "отменён";
        if (Has(status, "RETURN")) return "возврат";
        if (Has(status, "UTILIZATION")) return "утилизация";
        if (Has(status, "LOST")) return "утерян";
        return status.Trim();
    }

    private static bool Has(string status, string part) =>
        status.Contains(part, StringComparison.OrdinalIgnoreCase);
}

namespace pridevio.Services;

/// <summary>Вид отсканированного кода (WbDatabaseLookup.ClassifyScan).</summary>
public enum WbScanKind
{
    /// <summary>Код, который не стикер WB и не служебный код.</summary>
    Other,
    /// <summary>Стикер товара WB: ищется в базе.</summary>
    WbSticker,
    /// <summary>Код заказа DBS (доставка продавцом): строку ищем среди новых приёмок.</summary>
    Dbs,
    /// <summary>Наклейка коробки (возвраты).</summary>
    Box,
    /// <summary>QR-код клиента или курьера — выдача.</summary>
    ClientQr,
    /// <summary>QR-код листовки WB Point с размером пакета.</summary>
    PackQr,
    /// <summary>Код паузы или запуска печати (PrintPauseCodes).</summary>
    PrintPause
}

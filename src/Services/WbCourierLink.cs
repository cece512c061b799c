namespace pridevio.Services;

/// <summary>Связь товара с курьерской работой в базе WB. None — товар курьерской работой не занят.</summary>
public enum WbCourierLink
{
    None,
    /// <summary>Товар собран в курьерское задание.</summary>
    DeliveryTask,
    /// <summary>Товар числится курьерским.</summary>
    CourierGoods,
    /// <summary>Клиент отказался от курьерской доставки.</summary>
    CourierDeclined,
    /// <summary>Курьер вернул товар на пункт.</summary>
    Returned
}

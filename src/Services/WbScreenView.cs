namespace pridevio.Services;

/// <summary>Визуал экрана WB по маркерам Constants.WbUi: поиск товара или заказ выдачи.</summary>
public enum WbScreenView
{
    Unknown,
    ItemSearch,
    DeliveryOrder
}

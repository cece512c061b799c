namespace pridevio.Services;

/// <summary>
/// Строка под текстом окна потери лицензии (<see cref="LicenseLossWait.Status"/>):
/// нет строки, «Ждём оплату…» после «Оплатить продление» или «Нет связи с сервером — проверим ещё раз.».
/// </summary>
public enum LicenseWaitStatus
{
    None,
    WaitingPayment,
    Offline,
}

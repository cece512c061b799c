namespace pridevio.Services;

/// <summary>
/// Чем закончилось окно потери лицензии: выбран ввод ключа, окно закрыто
/// или не было показано.
/// </summary>
public enum LicenseLossDialogExit
{
    NotShown,
    Close,
    EnterKey,
}

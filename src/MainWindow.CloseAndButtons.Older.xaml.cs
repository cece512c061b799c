/*
 * Asks the user to confirm before the main window closes, and lets them edit the capture and
 * reprint hotkeys from two buttons. On the first close, the closing handler cancels it and shows a
 * red-styled dialog. If the user confirms, it sets `_closeConfirmed` and calls `Close()` again,
 * and the handler then lets that close go through. The hotkey handlers check the licence, show a
 * dialog seeded with the current bindings, log any change, store the new keys in settings,
 * re-register them, refresh the displayed hotkey texts and save.
 */
using pridevio.Helpers;
using pridevio.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using pridevio.Models;
using pridevio.Networking;
using pridevio.Services;
using pridevio.Services.Detection;
using pridevio.Services.Usage;
using pridevio.Status;
using pridevio.Updates;
using pridevio.Windows;
using WinRT.Interop;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Threading.Tasks;
using UiaVisualElement = System.Windows.Automation.AutomationElement;
using UiaWindowPattern = System.Windows.Automation.WindowPattern;
using WpfBrush = System.Windows.Media.Brush;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using Windows.Graphics;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using Color = Windows.UI.Color;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using ComboBoxItem = Microsoft.UI.Xaml.Controls.ComboBoxItem;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Label = System.Windows.Controls.Label;
using Panel = System.Windows.Controls.Panel;
using PlainToolTip = System.Windows.Controls.ToolTip;
using ProgressBar = Microsoft.UI.Xaml.Controls.ProgressBar;
using Rectangle = System.Windows.Shapes.Rectangle;
using RoutedEventArgs = Microsoft.UI.Xaml.RoutedEventArgs;
using SelectionChangedEventArgs = Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using ToggleButton = Microsoft.UI.Xaml.Controls.Primitives.ToggleButton;
using UiColor = Windows.UI.Color;
using UiColors = Microsoft.UI.Colors;
using UiApplication = Microsoft.UI.Xaml.Application;
using UiElement = Microsoft.UI.Xaml.UIElement;
using Timeline = Microsoft.UI.Xaml.Media.Animation.Timeline;

namespace pridevio
{
    public sealed partial class MainWindow
    {
        #region

        /// <summary>
        /// Suppresses the unused-parameter warning because `sender` is never read; the handler
        /// signature is fixed by the `AppWindow.Closing` event.
        /// </summary>
        [SuppressMessage("Style", "IDE0060:Неиспользуемый параметр", Justification = "<Ожидание>")]
        private async void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            // While the app reports an update in progress, the window closes at once with no
            // prompt, and the flag is set so that later closing events also pass.
            if ((UiApplication.Current as App)?.IsUpdateInProgress == true)
            {
                _closeConfirmed = true;
                return;
            }

            if (_sessionEnding)
            {
                // Windows завершает сессию — подтверждение бесполезно, закрываем без диалога.
                _closeConfirmed = true;
                return;
            }

            if (_closeConfirmed)
                return; // разрешаем закрыться после подтверждения

            // Cancel has to be set before the first `await`, because the closing event reads
            // `args` when this async void handler yields; setting it after the dialog returned
            // would be too late to stop the close.
            args.Cancel = true;

            try
            {
                // This brush is captured by the `Loaded` lambda below and becomes the primary
                // button's resting background.
                var dangerBrush = new SolidColorBrush(Color.FromArgb(255, 220, 53, 69)); // #DC3545

                // With `DefaultButton` set to `Close`, pressing Enter picks the cancel button, so
                // the window is not closed by a stray keypress.
                var dialog = new ContentDialog
                {
                    Title = GetString("MainWindow_CloseConfirmTitle"),
                    Content = GetString("MainWindow_CloseConfirmMessage"),
                    PrimaryButtonText = GetString("MainWindow_CloseConfirmClose"),
                    CloseButtonText = GetString("MainWindow_CloseConfirmCancel"),
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = Content.XamlRoot
                };

                // Overrides the theme's minimum button width for this dialog only, so both buttons
                // are at least 120 wide.
                dialog.Resources["ContentDialogButtonMinWidth"] = 120d;

                // The buttons are looked up by their template names inside `Loaded`, because the
                // dialog's template parts exist only once it has loaded.
                dialog.Loaded += (s, e) =>
                {
                    var primaryButton = FindDescendant<Button>(dialog, "PrimaryButton");
                    var closeButton = FindDescendant<Button>(dialog, "CloseButton");

                    // Height and padding are applied only when both buttons are found, so they
                    // stay the same size. The red styling below needs just the primary button.
                    if (primaryButton != null && closeButton != null)
                    {
                        double buttonHeight = 32;
                        var buttonPadding = new Thickness(8, 5, 8, 6);

                        primaryButton.Height = buttonHeight;
                        primaryButton.Padding = buttonPadding;
                        closeButton.Height = buttonHeight;
                        closeButton.Padding = buttonPadding;
                    }

                    if (primaryButton != null)
                    {
                        // Красный фон
                        primaryButton.Background = dangerBrush;
                        primaryButton.Foreground = new SolidColorBrush(Colors.White);

                        // Состояния hover/pressed
                        primaryButton.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(UiColor.FromArgb(255, 200, 35, 51));
                        // The hover and pressed backgrounds are progressively darker reds than the
                        // resting `#DC3545`, and the text stays white in every state.
                        primaryButton.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(UiColor.FromArgb(255, 189, 33, 48));
                        primaryButton.Resources["ButtonForegroundPointerOver"] = new SolidColorBrush(Colors.White);
                        primaryButton.Resources["ButtonForegroundPressed"] = new SolidColorBrush(Colors.White);
                    }
                };

                // The dialog is logged once when shown and once with its outcome, "close" or
                // "cancel"; dismissing it by any other means counts as "cancel".
                LogDialog("close-confirm", "shown");
                var result = await dialog.ShowAsync();
                LogDialog("close-confirm", result == ContentDialogResult.Primary ? "close" : "cancel");

                // `Close()` raises the closing event again. On that pass `_closeConfirmed` is
                // already true, so the handler returns without cancelling and the window really
                // closes.
                if (result == ContentDialogResult.Primary)
                {
                    _closeConfirmed = true;
                    Close();
                }
            }
            catch
            {
                // В крайнем случае просто закрываем
                _closeConfirmed = true;
                // Any failure while building or showing the dialog falls back to closing the
                // window, so it cannot get stuck refusing to close.
                Close();
            }
        }

        private async void HotKeysButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a valid licence the handler stops here; the check itself shows the message
            // to the user.
            if (!EnsureLicensedOrShowMessage())
                return;

            // Creates default hotkey settings when none are stored, so the dialog can read both
            // bindings below.
            if (_settingsService.Settings.HotKeySettings == null)
                _settingsService.Settings.HotKeySettings = new HotKeySettings();

            var dialog = new HotKeysConfigDialog(
                _settingsService.Settings.HotKeySettings.StartStopCapture,
                _settingsService.Settings.HotKeySettings.ReprintLastNumber)
            {
                XamlRoot = Content.XamlRoot
            };

            var result = await dialog.ShowAsync();

            if (result == ContentDialogResult.Primary)
            {
                // The change is noted before the settings are overwritten, so each call still
                // receives the old binding alongside the dialog's new one.
                NoteHotKeyChange(UsageRegistry.HotkeyStartStop, _settingsService.Settings.HotKeySettings.StartStopCapture, dialog.StartStopResult);
                NoteHotKeyChange(UsageRegistry.HotkeyReprint, _settingsService.Settings.HotKeySettings.ReprintLastNumber, dialog.ReprintResult);

                _settingsService.Settings.HotKeySettings.StartStopCapture = dialog.StartStopResult;
                _settingsService.Settings.HotKeySettings.ReprintLastNumber = dialog.ReprintResult;
                await Task.Delay(50);
                // The new bindings are registered only after both values are stored, so
                // registration reads the updated settings.
                RegisterHotKeysFromSettings();
                // Clearing this before `UpdateHotKeyTexts` means that call sees no replacements
                // cached from the previous bindings.
                _hotKeyReplacements = null; // ← Сброс кэша
                UpdateHotKeyTexts();
                // Settings are saved last, after registration and the text refresh, so the stored
                // keys match what is now active.
                SaveSettings();
            }
        }

        private async void RepeatButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedOrShowMessage())
                return;

            // The dialog edits only the reprint key. The start/stop binding is also passed in,
            // alongside the current reprint key.
            var dialog = new HotKeyConfigDialog(
                GetString("HotkeyDialog_Title_Reprint"),
                _settingsService.Settings.HotKeySettings.ReprintLastNumber,
                _settingsService.Settings.HotKeySettings.StartStopCapture)
            {
                XamlRoot = Content.XamlRoot
            };

            var result = await dialog.ShowAsync();

            if (result == ContentDialogResult.Primary)
            {
                // As in the combined dialog, the old reprint key is passed to the change log
                // before it is replaced by `dialog.Result`.
                NoteHotKeyChange(UsageRegistry.HotkeyReprint, _settingsService.Settings.HotKeySettings.ReprintLastNumber, dialog.Result);
                _settingsService.Settings.HotKeySettings.ReprintLastNumber = dialog.Result;
                await Task.Delay(50);
                RegisterHotKeysFromSettings();
                _hotKeyReplacements = null; // ← Сброс кэша
                UpdateHotKeyTexts();
                SaveSettings();
            }
        }

        #endregion
    }
}

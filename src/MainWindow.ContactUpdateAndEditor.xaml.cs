/*
 * Shows three main-window flows: a support-contact dialog built in code, a startup path for an
 * installed version below the minimum, and a label-layout editor hosted in a popup over the
 * window. The version path always stops active profiles and disables the start/stop button first.
 * It then enters update-required mode, shows the update dialog, or forces an update check through
 * a dialog that cannot be dismissed. The editor flow copies printer and profile settings into a
 * context, enlarges the window, and listens to root, theme and activation events while the popup
 * is open. It awaits the view's completion and tears everything down in a finally block before it
 * saves or logs the result.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.ApplicationModel.Resources;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Printing;
using Windows.System;
using WinRT.Interop;
using UiFontWeights = Microsoft.UI.Text.FontWeights;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Process = System.Diagnostics.Process;
using WinFormsScreen = System.Windows.Forms.Screen;
using Windows.Devices.Scanners;
using pridevio.Windows.LabelEditor;

namespace pridevio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the dialog content fresh on each call. It has a wrapped message, then two horizontal
    /// rows, each holding an icon, a bold label and a selectable value, so the user can copy the
    /// contact text.
    /// </summary>
    async void ShowContactDialog()
    {
        StackPanel content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = GetString("MainWindow_ContactUnavailableMessage"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        });

        StackPanel channels = new StackPanel { Spacing = 10 };
        StackPanel emailRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        emailRow.Children.Add(new FontIcon
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Glyph = "\uE715",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center
        });
        emailRow.Children.Add(new TextBlock
        {
            Text = GetString("MainWindow_ContactEmailLabel"),
            FontSize = 14,
            FontWeight = UiFontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        emailRow.Children.Add(new TextBlock
        {
            Text = "support@helpdesk.example",
            FontSize = 14,
            IsTextSelectionEnabled = true,
            VerticalAlignment = VerticalAlignment.Center
        });
        channels.Children.Add(emailRow);

        StackPanel telegramRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        telegramRow.Children.Add(new FontIcon
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Glyph = "\uE8BD",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center
        });
        telegramRow.Children.Add(new TextBlock
        {
            Text = GetString("MainWindow_ContactTelegramLabel"),
            FontSize = 14,
            FontWeight = UiFontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        telegramRow.Children.Add(new TextBlock
        {
            Text = "@helpdesk_support",
            FontSize = 14,
            IsTextSelectionEnabled = true,
            VerticalAlignment = VerticalAlignment.Center
        });
        channels.Children.Add(telegramRow);

        content.Children.Add(channels);

        // ContentDialog in WinUI 3 must be given the window's XamlRoot, or ShowAsync has no visual
        // tree to show in.
        ContentDialog dialog = new ContentDialog
        {
            Title = GetString("MainWindow_ContactTitle"),
            Content = content,
            CloseButtonText = GetString("MainWindow_ContactCloseButton"),
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Runs when the installed version is below the minimum. Any exception is caught, logged and
    /// shown here, so the caller's await never fails.
    /// </summary>
    internal async Task RunUpdateStartupFlowAsync(UpdateInfo? info)
    {
        try
        {
            LogDialog("below-min-version", "entered", info?.Version);
            // Profiles are stopped before any branch runs, so no active work continues whichever
            // dialog, if any, follows.
            RunWithTrigger("below-min-version", StopAllActiveProfiles);
            if (StartStopButton is not null) StartStopButton.IsEnabled = false;

            // When an update is already required or an update dialog is showing, this switches
            // straight to update-required mode instead of stacking a second dialog. It prefers the
            // service's latest info and falls back to the info passed in.
            if (_updateService?.IsUpdateRequired == true || _updateDialogShowing)
            {
                EnterUpdateRequiredMode(_updateService?.GetLatestUpdateInfo() ?? info);
                return;
            }

            if (info is not null)
            {
                await ShowUpdateDialogIfAvailableAsync(info);
                return;
            }

            ContentDialog minVersionDialog = new()
            {
                Title = GetString("MainWindow_BelowMinTitle"),
                Content = new TextBlock
                {
                    Text = GetString("MainWindow_BelowMinBody"),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = GetString("MainWindow_BelowMinCheckButton"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };
            // Cancels every close except the primary button, so Escape or other dismissals leave
            // the dialog open. The only way out is to run the check.
            minVersionDialog.Closing += (_, e) => { if (e.Result != ContentDialogResult.Primary) e.Cancel = true; };
            ContentDialogResult result = await minVersionDialog.ShowAsync();
            LogDialog("below-min-version", result == ContentDialogResult.Primary ? "check-clicked" : result.ToString());
            if (result == ContentDialogResult.Primary)
            {
                // The check is forced with the "below-min" reason. A non-null LastCheckError
                // afterwards means the check failed, and the error is shown to the user.
                await _updateService!.CheckForUpdateAsync(true, "below-min");
                string? error = _updateService?.LastCheckError;
                if (error is not null)
                    ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"), error);
            }
        }
        catch (Exception ex)
        {
            DiagLog.Error("UI.below-min-version", ex);
            try { ShowErrorMessage(GetString("MainWindow_ErrorCheckUpdate"), ex.Message); } catch { }
        }
    }

    /// <summary>
    /// Opens the label editor as a non-light-dismiss popup and waits until the view completes. A
    /// non-null result is saved under the context's set key, and null is logged as a cancel.
    /// </summary>
    async Task ShowLabelEditor()
    {
        // Returns at once when the editor is already open, so a second click cannot stack two
        // popups.
        if (IsLabelEditorOpen) return;

        XamlRoot? root = Content?.XamlRoot;
        // Without a XamlRoot there is nothing to host the popup, so nothing is changed before this
        // check.
        if (root is null) return;

        PrinterSettings printerSettings = _printService.Settings;
        (PrintSpeedMode actualPrintMode, string actualDetails) = _printService.ResolveActualPrintMode();
        ProfileType selectedProfile = _settingsService.Settings.SelectedProfile;
        // Most values are copied when the editor opens. The two delegates let the editor ask
        // whether a test print is refused for want of a licence, and the actual print mode, later
        // when it needs them.
        // The last argument maps the sources enabled for the selected profile to their profiles
        // and drops None.
        LabelEditorContext context = new(
            _printService,
            selectedProfile,
            printerSettings.LabelWidthMm,
            printerSettings.LabelHeightMm,
            printerSettings.IsLandscape,
            printerSettings.Rotate180,
            printerSettings.TsplDensity,
            printerSettings.PrintAcceptanceTime,
            _settingsService.Settings.PrintFilterSettings.PrintOzonQr,
            actualPrintMode,
            actualDetails,
            printerSettings.PrinterName?.Trim() ?? string.Empty,
            printerSettings.LabelLayouts,
            () => _isLicensed ? null : pridevio.Helpers.Messages.UiService.RequiresLicense,
            _printService.ResolveActualPrintMode,
            ExtraSourceRules.Enabled(_settingsService.Settings.ExtraSources, selectedProfile)
                .Select(ExtraSourceRules.ProfileOf)
                .Where(p => p != ProfileType.None)
                .ToArray());

        GrowWindowForLabelEditor();
        // The caption height is measured after the window grows. It is passed to both the view and
        // the chrome setup, so the two stay aligned.
        double captionHeight = CaptionHeightEpx();

        LabelEditorView view = new() { RequestedTheme = MainGrid.ActualTheme };
        view.Start(context);
        view.SetCaptionHeight(captionHeight);

        bool backdrop = LabelEditorUsesBackdrop();
        // The current opacity is saved before any change, so the finally block can put back the
        // exact value.
        double windowOpacity = MainGrid.Opacity;
        if (backdrop) view.UseBackdrop();

        Popup popup = new Popup { Name = "LabelEditorPopup", XamlRoot = root, Child = view, IsLightDismissEnabled = false, ShouldConstrainToRootBounds = true };
        _labelEditorPopup = popup;
        _labelEditorView = view;
        PositionLabelEditor();
        // These handlers keep the popup placed and themed while it is open. Each one is removed in
        // finally, so a closed editor never reacts to window events.
        root.Changed += LabelEditorRootChanged;
        MainGrid.ActualThemeChanged += LabelEditorThemeChanged;
        Activated += LabelEditorOwnerActivated;

        SetLabelEditorChrome(true, captionHeight);
        popup.IsOpen = true;
        LogLabelEditor("open", context.SetKey, printerSettings.LabelLayouts, null, printerSettings.PrinterName);

        LabelLayoutSettings? result;
        try
        {
            // With a backdrop, MainGrid is made fully transparent while the editor is open. The
            // change is made inside the try block, so the finally block always restores the saved
            // opacity.
            if (backdrop) MainGrid.Opacity = 0;
            result = await view.Completion;
        }
        finally
        {
            root.Changed -= LabelEditorRootChanged;
            MainGrid.ActualThemeChanged -= LabelEditorThemeChanged;
            Activated -= LabelEditorOwnerActivated;
            if (backdrop) MainGrid.Opacity = windowOpacity;
            popup.IsOpen = false;
            // Clearing Child detaches the view from the popup, and nulling both fields marks the
            // editor as closed.
            popup.Child = null;
            _labelEditorPopup = null;
            _labelEditorView = null;
            SetLabelEditorChrome(false, captionHeight);
            RestoreWindowAfterLabelEditor();
            ResumeAutoFitAfterLabelEditor();
        }

        // A null completion means the user cancelled, so no layout is saved.
        if (result is not null)
            SaveLabelEditorResult(context.SetKey, result);
        else
            LogLabelEditor("cancel", context.SetKey, printerSettings.LabelLayouts, null, printerSettings.PrinterName);
        // The row is refreshed after both save and cancel, and focus goes back to the editor
        // button.
        UpdateLabelEditorRow();
        LabelEditorButton.Focus(FocusState.Programmatic);
    }

}

/*
 * Loads saved reminder settings into five toggle switches, labels them, and exposes their live
 * state through read-only properties the caller can read after the dialog returns. The main switch
 * gates the four part toggles, and every Toggled event feeds one refresh of the on/off captions.
 * Two caller-supplied callbacks handle the layout reset and batch label printing. Preview key
 * handlers swallow Enter, Accept and fast repeats, and remember each swallowed key so its key-up
 * is dropped too. They are detached when the dialog closes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using pridevio.Helpers;
using static pridevio.Helpers.Constants;
using pridevio.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.System;

namespace pridevio.Windows;

/// <summary>
/// 헬퍼 창 설정 다이얼로그.
/// 전환 토글 5개(주 스위치 + 각 부품, 부품별 설명)와 배치 초기화를 담는다.
/// </summary>
public sealed partial class HelperWindowDialog : ContentDialog
{
    private const string MinExtensionVersion = "1.3.0";   // 안전포장·백판 기능에 필요한 최소 확장프로그램 버전

    private readonly Action _resetPlace;   // 배치 초기화 콜백(창 결합 없이)
    private readonly Func<Task<(bool Ok, string Message)>>? _printBags;   // 백판 인쇄 콜백(창 결합 없이)
    private readonly HashSet<VirtualKey> _swallowed = new();   // 억제한 키의 짝 키업도 삼키기 위해 기억
    /// <summary>
    /// Stays true while the constructor assigns toggle values, so Toggled events raised by those
    /// assignments skip UpdateStates. It is cleared once, just before the single explicit refresh.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Tick of the most recent key-down in milliseconds. It starts at zero, so the first key press
    /// after opening is measured against system uptime and is not treated as a repeat.
    /// </summary>
    private long _lastKeyTick;

    /// <summary>
    /// These read the switches directly, so they return whatever is on screen, including part
    /// toggles that are disabled or whose rows are collapsed.
    /// </summary>
    public bool Master => MasterToggle.IsOn;
    public bool Dispatch => DispatchToggle.IsOn;
    public bool BeforeShelf => BeforeShelfToggle.IsOn;
    public bool SafePackQr => SafePackToggle.IsOn;
    public bool BagQr => BagsToggle.IsOn;

    /// <param name="current">현재 설정(다이얼로그에 반영)</param>
    /// <param name="extensionVersion">연결된 확장프로그램 버전(모르면 null)</param>
    /// <param name="resetPlace">배치 초기화 콜백</param>
    public HelperWindowDialog(ShelfReminderSettings current, string? extensionVersion, Action resetPlace,
        Func<Task<(bool Ok, string Message)>>? printBags = null)
    {
        InitializeComponent();
        _resetPlace = resetPlace;
        // 기능별 숨김.
        bool bagsEnabled = Constants.HelperWindow.BagQrEnabled;
        // The print callback is dropped when the bag feature is off. That also collapses the print
        // row below and makes the click handler return early.
        _printBags = bagsEnabled ? printBags : null;
        BagsRow.Visibility = bagsEnabled ? Visibility.Visible : Visibility.Collapsed;
        bool safePackEnabled = Constants.HelperWindow.SafePackQrEnabled;
        SafePackRow.Visibility = safePackEnabled ? Visibility.Visible : Visibility.Collapsed;
        BagsPrintButton.Content = Messages.PrintPause.BagsPrint;
        BagsPrintRow.Visibility = _printBags == null ? Visibility.Collapsed : Visibility.Visible;

        Title = Messages.Translate("HelperDialog_Title");
        PrimaryButtonText = Messages.Translate("HelperDialog_Save");
        CloseButtonText = Messages.Translate("HelperDialog_Cancel");
        IntroText.Text = Messages.Translate("HelperDialog_Intro");
        MasterText.Text = Messages.Translate("HelperDialog_Master");
        DispatchText.Text = Messages.Translate("HelperDialog_DispatchTitle");
        DispatchCaption.Text = Messages.Translate("HelperDialog_DispatchCaption");
        BeforeShelfText.Text = Messages.Translate("HelperDialog_BeforeShelfTitle");
        BeforeShelfCaption.Text = Messages.Translate("HelperDialog_BeforeShelfCaption");
        SafePackText.Text = Messages.Translate("HelperDialog_SafePackTitle");
        SafePackCaption.Text = Messages.Translate("HelperDialog_SafePackCaption");
        BagsText.Text = Messages.Translate("HelperDialog_BagsTitle");
        BagsCaption.Text = Messages.Translate("HelperDialog_BagsCaption");
        ResetPlaceButton.Content = Messages.Translate("HelperDialog_ResetPlace");
        ResetPlaceDone.Text = Messages.Translate("HelperDialog_ResetPlaceDone");

        MasterToggle.IsOn = current.Enabled;
        DispatchToggle.IsOn = current.Dispatch;
        BeforeShelfToggle.IsOn = current.BeforeShelf;
        SafePackToggle.IsOn = current.SafePackQr;
        BagsToggle.IsOn = current.BagQr;

        // Runs after the texts above are filled, so screen readers get the translated title as the
        // name and the caption as the help text. The main switch uses the intro text as its help.
        SetAutomation(MasterToggle, MasterText.Text, IntroText.Text);
        SetAutomation(DispatchToggle, DispatchText.Text, DispatchCaption.Text);
        SetAutomation(BeforeShelfToggle, BeforeShelfText.Text, BeforeShelfCaption.Text);
        SetAutomation(SafePackToggle, SafePackText.Text, SafePackCaption.Text);
        SetAutomation(BagsToggle, BagsText.Text, BagsCaption.Text);

        // 안전포장·백판 기능이 켜져 있고 확장프로그램이 낮은 버전이면 안내를 보인다.
        if ((safePackEnabled | bagsEnabled) && NeedsNewerExtension(extensionVersion))
        {
            // The note stays collapsed when the version is null or cannot be parsed, because
            // NeedsNewerExtension returns false in those cases.
            ExtensionNote.Text = Messages.TranslateFormat("HelperDialog_NeedExtension", new object[] { MinExtensionVersion });
            ExtensionNote.Visibility = Visibility.Visible;
        }

        _loading = false;
        UpdateStates();

        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
        Closed += (_, _) =>   // 닫히면 해제(2회 입장 시 이중 부착 방지)
        {
            PreviewKeyDown -= OnPreviewKeyDown;
            PreviewKeyUp -= OnPreviewKeyUp;
        };
    }

    private static void SetAutomation(UIElement element, string name, string help)
    {
        AutomationProperties.SetName(element, name);
        AutomationProperties.SetHelpText(element, help);
    }

    // 버전을 읽을 수 있고 최소 버전보다 낮을 때만 true(모르면 안내하지 않는다).
    private static bool NeedsNewerExtension(string? version)
    {
        // For example, "1.2.9" parses and compares below 1.3.0, so the result is true. Null or
        // "abc" fails TryParse and gives false.
        return Version.TryParse(version, out var current)
            && Version.TryParse(MinExtensionVersion, out var required)
            && current < required;
    }

    private void AnyToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) UpdateStates();
    }

    // 상태 문구(켜짐/꺼짐)와 주 스위치 연동. 주 스위치가 꺼져 있으면 부품 토글은 비활성화한다.
    private void UpdateStates()
    {
        string on = Messages.Translate("MainWindow_ToggleOn");
        string off = Messages.Translate("MainWindow_ToggleOff");
        MasterState.Text = MasterToggle.IsOn ? on : off;
        DispatchState.Text = DispatchToggle.IsOn ? on : off;
        BeforeShelfState.Text = BeforeShelfToggle.IsOn ? on : off;
        SafePackState.Text = SafePackToggle.IsOn ? on : off;
        BagsState.Text = BagsToggle.IsOn ? on : off;
        bool masterOn = MasterToggle.IsOn;
        // Disabling keeps each part's IsOn value, so turning the main switch back on restores the
        // earlier choices. The panel is dimmed to half opacity to match.
        foreach (var part in new[] { DispatchToggle, BeforeShelfToggle, SafePackToggle, BagsToggle })
            part.IsEnabled = masterOn;
        PartsPanel.Opacity = masterOn ? 1d : 0.5;
    }

    private async void BagsPrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (_printBags == null) return;
        // The button stays disabled for the whole await, so a second click cannot start an
        // overlapping print. The finally block re-enables it and shows the status even after an
        // exception.
        BagsPrintButton.IsEnabled = false;
        BagsPrintStatus.Visibility = Visibility.Collapsed;
        try
        {
            // The Ok flag is ignored, so success and failure messages are shown the same way.
            var (_, message) = await _printBags();
            BagsPrintStatus.Text = message;
        }
        catch (Exception ex)
        {
            BagsPrintStatus.Text = Messages.PrintPause.Failed(ex.Message);
        }
        finally
        {
            BagsPrintStatus.Visibility = Visibility.Visible;
            BagsPrintButton.IsEnabled = true;
        }
    }

    private void ResetPlaceButton_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation is shown as soon as the callback returns, and this dialog never hides
        // it again.
        _resetPlace?.Invoke();
        ResetPlaceDone.Visibility = Visibility.Visible;
    }

    // Enter·Accept 키다운과, 직전 키다운에서 60ms 안쪽으로 이어지는 키 반복을 삼킨다.
    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        long now = Environment.TickCount64;
        // Every key-down counts, whatever the key. Presses at ticks 1000 and 1040 differ by 40, so
        // the second is swallowed; a press at 1200 differs by 160 and passes. The tick updates
        // even for swallowed presses, so a steady auto-repeat keeps being swallowed.
        bool held = now - _lastKeyTick <= 60;   // 60ms 안쪽 재발 = 키 반복
        _lastKeyTick = now;
        if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Accept || held)
        {
            e.Handled = true;
            // The set holds one entry per key, so adding a key that is already there changes
            // nothing.
            _swallowed.Add(e.Key);
        }
    }

    // 삼킨 키다운의 짝 키업도 삼킨다.
    private void OnPreviewKeyUp(object sender, KeyRoutedEventArgs e)
    {
        // Remove returns true only for a key that was swallowed on key-down. Other key-ups pass
        // through, and each swallowed key clears on its first key-up.
        if (_swallowed.Remove(e.Key)) e.Handled = true;
    }
}

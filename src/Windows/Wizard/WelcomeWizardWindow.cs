/*
 * Runs a first-run wizard in one window: a welcome view built here is step 0, and six pages shown
 * in a frame are steps 1 to 6. Every move goes through ShowStep, which skips the activation page
 * when a licence is already valid, clamps the index and then either shows the welcome view or
 * navigates the frame. The frame passes the window itself to each page, so pages reach its Context
 * and services. Pages move on with GoToNextStep or GoToPreviousStep, and finish with
 * CompleteWizard, which saves settings, pushes them to the running services and closes the window.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using pridevio.Helpers;
using pridevio.Models;
using pridevio.Services;
using Windows.Graphics;

namespace pridevio.Windows.Wizard;

/// <summary>
/// Окно мастера первого запуска. Шаги (порядок из <see cref="Messages.Wizard"/>):
/// 0 приветствие → активация → профиль → принтер → тестовая печать → область захвата → завершение.
/// Страницы получают окно параметром навигации и работают с его <see cref="Context"/> и сервисами
/// приложения. Шаг активации пропускается, если лицензия уже действует. <see cref="CompleteWizard"/>
/// отмечает <see cref="AppSettings.OnboardingCompleted"/>, сохраняет настройки, передаёт их
/// сервисам и закрывает окно.
/// </summary>
public sealed class WelcomeWizardWindow : Window
{
    /// <summary>Страницы шагов 1..6; шаг 0 (приветствие) строится самим окном.</summary>
    private static readonly Type[] Pages =
    {
        typeof(ActivationPage),
        typeof(ProfileSelectionPage),
        typeof(PrinterSelectionPage),
        typeof(TestPrintPage),
        typeof(CaptureAreaPage),
        typeof(CompletionPage),
    };

    /// <summary>
    /// The frame and the welcome view sit in the same grid row, and only their visibility decides
    /// which one is seen.
    /// </summary>
    private readonly Frame _frame = new();
    private readonly TextBlock _stepText;
    private readonly FrameworkElement _welcome;
    /// <summary>
    /// Current step after clamping, from 0 (welcome) to Pages.Length (completion).
    /// </summary>
    private int _step;

    public WizardContext Context { get; } = new();
    public SettingsService SettingsService { get; }
    public LicenseService LicenseService { get; }
    public PrintService PrintService { get; }

    /// <summary>Сервисы берутся у приложения, поэтому страницы всегда работают с настоящими.</summary>
    public WelcomeWizardWindow()
    {
        var app = App.CurrentApp;
        SettingsService = app.SettingsService;
        LicenseService = app.LicenseService;
        PrintService = app.PrintService;

        // Профиль, выбранный раньше, остаётся отмеченным на своей странице.
        Context.SelectedProfile = SettingsService.Settings.SelectedProfile;

        Title = Messages.Wizard.WindowTitle;
        _stepText = new TextBlock
        {
            Margin = new Thickness(24, 16, 24, 0),
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };
        _welcome = BuildWelcome();

        var root = new Grid
        {
            Background = (Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"],
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
        };
        Grid.SetRow(_frame, 1);
        Grid.SetRow(_welcome, 1);
        root.Children.Add(_stepText);
        root.Children.Add(_frame);
        root.Children.Add(_welcome);
        Content = root;

        var scale = DpiHelper.GetWindowDpiScale(this);
        // The size is given in logical units and multiplied by the DPI scale, so at scale 1.5 the
        // window becomes 1140 by 1020 pixels. With no AppWindow the resize is skipped and the
        // default size stays.
        AppWindow?.Resize(new SizeInt32((int)(760 * scale), (int)(680 * scale)));

        // Step 0 is never skipped, so the direction passed here has no effect.
        ShowStep(0, 1);
    }

    /// <summary>
    /// From the last step the index is clamped back to Pages.Length, so the completion page is
    /// navigated to again.
    /// </summary>
    public void GoToNextStep() => ShowStep(_step + 1, 1);

    /// <summary>
    /// From the welcome view, -1 is clamped to 0 and the welcome view stays.
    /// </summary>
    public void GoToPreviousStep() => ShowStep(_step - 1, -1);

    /// <summary>Мастер пройден: флаг первого запуска сохраняется, окно закрывается.</summary>
    public void CompleteWizard()
    {
        // Takes the licence state as it is at completion, whether or not the activation page was
        // shown.
        Context.LicenseActivated = LicenseService.Snapshot.State.IsLicensed;
        SettingsService.Settings.OnboardingCompleted = true;
        // Save runs before ApplySettings, so the saved settings already hold the completion flag
        // when the services receive them.
        SettingsService.Save();
        // Принтер, профиль и область захвата, выбранные в мастере, доходят до работающих сервисов.
        SettingsService.ApplySettings(PrintService, App.CurrentApp.CaptureService);
        Close();
    }

    private void ShowStep(int step, int direction)
    {
        // Уже действующая лицензия: страница активации показала бы только «Назад».
        if (step >= 1 && step <= Pages.Length && Pages[step - 1] == typeof(ActivationPage)
            && LicenseService.Snapshot.State.IsLicensed)
        {
            Context.LicenseActivated = true;
            // The skip moves one more step in the travel direction. With a valid licence, Next
            // from step 0 gives 1, which becomes 2 (profile), and Back from 2 gives 1, which
            // becomes 0 (welcome). The bounds check keeps Pages from being indexed once the step
            // has run past either end.
            step += direction;
        }
        // The clamp comes after the skip. Only one entry is the activation page, so a single skip
        // is enough.
        step = Math.Clamp(step, 0, Pages.Length);
        _step = step;

        // The step indicator is collapsed on the welcome view too, so the Auto-height top row
        // takes no space.
        if (step == 0)
        {
            _welcome.Visibility = Visibility.Visible;
            _frame.Visibility = Visibility.Collapsed;
            _stepText.Visibility = Visibility.Collapsed;
            return;
        }

        _welcome.Visibility = Visibility.Collapsed;
        _frame.Visibility = Visibility.Visible;
        _stepText.Visibility = Visibility.Visible;
        // The welcome view is not counted: the indicator gets the page step and the total of six.
        _stepText.Text = Messages.Wizard.StepIndicator(step, Pages.Length);
        // Navigates on every call, even to the page already shown, and hands the window over as
        // the navigation parameter.
        _frame.Navigate(Pages[step - 1], this);
    }

    /// <summary>Шаг 0: приветствие, ссылка на регистрацию и кнопка начала.</summary>
    private FrameworkElement BuildWelcome()
    {
        var start = new Button
        {
            Content = Messages.Wizard.ButtonStart,
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        start.Click += (_, _) => GoToNextStep();

        return new Grid
        {
            Padding = new Thickness(24),
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            },
            Children =
            {
                new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Text = Messages.Wizard.WelcomeTitle, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                        new TextBlock { Text = Messages.Wizard.WelcomeMessage, TextWrapping = TextWrapping.Wrap },
                        new TextBlock
                        {
                            Text = Messages.Wizard.RegistrationInfo,
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                        },
                        new HyperlinkButton { Content = Messages.Wizard.RegistrationLinkText, NavigateUri = SiteLinks.HomeUri(), Padding = new Thickness(0) },
                    },
                },
                WithRow(start, 1),
            },
        };
    }

    /// <summary>
    /// Sets the attached Grid.Row and returns the same element, so it can be placed inside a
    /// collection initializer.
    /// </summary>
    private static FrameworkElement WithRow(FrameworkElement element, int row)
    {
        Grid.SetRow(element, row);
        return element;
    }
}

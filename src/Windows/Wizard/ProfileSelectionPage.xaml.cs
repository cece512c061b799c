/*
 * Two wizard pages, each of which takes the wizard window from the navigation parameter and works
 * through it. The profile page writes the pressed card's profile into the wizard context and the
 * app settings. It then redraws the four cards so that only the matching one shows the accent
 * border and check icon. The test print page prints a test label for the selected profile on a
 * background thread, ignores repeat clicks, and switches between printing, success and error
 * states. On both pages, Back and Next are passed to the wizard window and do nothing when no
 * window was given.
 */
namespace pridevio.Windows.Wizard
{
    using System;
    using System.Threading.Tasks;
    using pridevio.Helpers;
    using pridevio.Models;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Input;
    using Microsoft.UI.Xaml.Media;
    using Microsoft.UI.Xaml.Navigation;
    using pridevio.Services;

    public sealed partial class ProfileSelectionPage : Page
    {
        /// <summary>
        /// Set on every navigation from the parameter; it stays null if the parameter is not a
        /// WelcomeWizardWindow, and then selection only changes the visuals and the navigation
        /// buttons do nothing.
        /// </summary>
        private WelcomeWizardWindow? _wizardWindow;

        public ProfileSelectionPage()
        {
            this.InitializeComponent();
            // Runs after InitializeComponent because it writes into the named elements that the
            // component creates.
            this.ApplyLocalization();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Without a window, the enum's zero value is passed on, so whichever card has that
            // value, if any, is shown as selected.
            _wizardWindow = e.Parameter as WelcomeWizardWindow;

            // Восстанавливаем выбор (если был)
            UpdateSelectionVisual(_wizardWindow?.Context.SelectedProfile ?? default);
        }

        private void ApplyLocalization()
        {
            TitleText.Text = Messages.Profile.WizardTitle;
            InstructionText.Text = Messages.Profile.WizardInstruction;

            ManualTitleText.Text = Messages.Profile.ManualTitle;
            ManualDescriptionText.Text = Messages.Profile.ManualDescription;

            WildberriesTitleText.Text = Messages.Profile.WildberriesTitle;
            WildberriesDescriptionText.Text = Messages.Profile.WildberriesDescription;

            OzonTitleText.Text = Messages.Profile.OzonTitle;
            OzonDescriptionText.Text = Messages.Profile.OzonDescription;

            YandexTitleText.Text = Messages.Profile.YandexMarketTitle;
            YandexDescriptionText.Text = Messages.Profile.YandexMarketDescription;

            BackButton.Content = Messages.Wizard.ButtonBack;
            NextButton.Content = Messages.Wizard.ButtonNext;
        }

        #region Выбор профиля

        /// <summary>
        /// The four card handlers differ only in the profile value they pass to SelectProfile.
        /// </summary>
        private void ManualCard_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            SelectProfile(ProfileType.Manual);
        }

        private void WildberriesCard_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            SelectProfile(ProfileType.Wildberries);
        }

        private void OzonCard_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            SelectProfile(ProfileType.Ozon);
        }

        private void YandexCard_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            SelectProfile(ProfileType.YandexMarket);
        }

        /// <summary>
        /// The context is written first, then the settings only when a settings service exists; the
        /// visual update runs even with no window, so the page still reflects the click.
        /// </summary>
        private void SelectProfile(ProfileType profile)
        {
            if (_wizardWindow != null)
            {
                _wizardWindow.Context.SelectedProfile = profile;

                // Также сохраняем в настройки приложения
                if (_wizardWindow.SettingsService != null)
                {
                    _wizardWindow.SettingsService.Settings.SelectedProfile = profile;
                }
            }

            UpdateSelectionVisual(profile);
        }

        /// <summary>
        /// Each card's brush, thickness and check icon come from one comparison. For Ozon, the Ozon
        /// card gets the accent brush, a border of 2 and a visible check. The other three get the
        /// card stroke brush, a border of 1 and a collapsed icon. Brushes are looked up by key in
        /// the application resources on every call.
        /// </summary>
        private void UpdateSelectionVisual(ProfileType profile)
        {
            bool isManualSelected = profile == ProfileType.Manual;
            bool isWbSelected = profile == ProfileType.Wildberries;
            bool isOzonSelected = profile == ProfileType.Ozon;
            bool isYandexSelected = profile == ProfileType.YandexMarket;

            ManualCard.BorderBrush = isManualSelected
                ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"]
                : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"];
            ManualCard.BorderThickness = new Thickness(isManualSelected ? 2 : 1);
            ManualCheckIcon.Visibility = isManualSelected ? Visibility.Visible : Visibility.Collapsed;

            WildberriesCard.BorderBrush = isWbSelected
                ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"]
                : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"];
            WildberriesCard.BorderThickness = new Thickness(isWbSelected ? 2 : 1);
            WildberriesCheckIcon.Visibility = isWbSelected ? Visibility.Visible : Visibility.Collapsed;

            OzonCard.BorderBrush = isOzonSelected
                ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"]
                : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"];
            OzonCard.BorderThickness = new Thickness(isOzonSelected ? 2 : 1);
            OzonCheckIcon.Visibility = isOzonSelected ? Visibility.Visible : Visibility.Collapsed;

            YandexCard.BorderBrush = isYandexSelected
                ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"]
                : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"];
            YandexCard.BorderThickness = new Thickness(isYandexSelected ? 2 : 1);
            YandexCheckIcon.Visibility = isYandexSelected ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion
        #region Навигация

        /// <summary>
        /// Moving between steps is left entirely to the wizard window.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _wizardWindow?.GoToPreviousStep();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            _wizardWindow?.GoToNextStep();
        }

        #endregion
    }

    public sealed partial class TestPrintPage : Page
    {
        /// <summary>
        /// Taken from the navigation parameter, as on the profile page; a null here sends the print
        /// click down the no-service branch.
        /// </summary>
        private WelcomeWizardWindow? _wizardWindow;
        /// <summary>
        /// Set when a print click starts and cleared in finally, so a second click while the first
        /// is still awaiting returns at once.
        /// </summary>
        private bool _isPrinting;

        public TestPrintPage()
        {
            this.InitializeComponent();
            this.ApplyLocalization();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _wizardWindow = e.Parameter as WelcomeWizardWindow;
            UpdateUI();
        }

        private void ApplyLocalization()
        {
            TitleText.Text = Messages.Wizard.TestPrintTitle;
            InstructionText.Text = Messages.Wizard.TestPrintInstruction;
            PreviewHintText.Text = Messages.Wizard.TestPrintContinue;
            PrintButtonText.Text = Messages.Wizard.TestPrintButton;
            BackButton.Content = Messages.Wizard.ButtonBack;
            NextButton.Content = Messages.Wizard.ButtonNext;
        }

        /// <summary>
        /// Called on each navigation, so Next is re-enabled even if something else disabled it.
        /// </summary>
        private void UpdateUI()
        {
            // Кнопка "Далее" всегда доступна на этом шаге
            NextButton.IsEnabled = true;
        }

        #region Печать

        /// <summary>
        /// The print handler is async void, but every exception from the print call is caught
        /// below, so none escapes the handler. The old error bar is closed and the printing panel
        /// is shown before any work starts. With no print service, it waits one second and then
        /// reports success.
        /// </summary>
        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPrinting) return;
            _isPrinting = true;

            ErrorInfoBar.IsOpen = false;
            ShowPrinting();

            try
            {
                var printService = _wizardWindow?.PrintService;
                if (printService != null)
                {
                    // The profile is read on the UI thread before Task.Run, so the background
                    // lambda captures a plain value.
                    var profile = _wizardWindow!.Context.SelectedProfile;
                    // Печатаем на фоне
                    await Task.Run(() =>
                    {
                        // PrintTestLabel runs on the thread pool so the UI stays responsive; after
                        // the await, control returns to the UI thread before ShowSuccess touches
                        // controls.
                        printService.PrintTestLabel("123", profile);
                    });

                    ShowSuccess();
                }
                else
                {
                    await Task.Delay(1000);
                    ShowSuccess();
                }
            }
            catch (Exception ex)
            {
                // Restores the print button so the user can retry; the success panel stays
                // collapsed as ShowPrinting left it.
                HidePrinting();
                // The message joins the localized prefix and the exception text with a line break.
                ShowError($"{Messages.Wizard.TestPrintError}\n{ex.Message}");
            }
            finally
            {
                // Runs on success and on failure alike, so the guard never stays stuck.
                _isPrinting = false;
            }
        }

        /// <summary>
        /// Also collapses the success panel, so only the printing state is visible while the print
        /// runs.
        /// </summary>
        private void ShowPrinting()
        {
            PrintButton.Visibility = Visibility.Collapsed;
            PrintingPanel.Visibility = Visibility.Visible;
            SuccessPanel.Visibility = Visibility.Collapsed;
            PrintingStatusText.Text = Messages.Wizard.TestPrintPrinting;
        }

        /// <summary>
        /// Leaves the success panel untouched; it is only called on failure, when that panel is
        /// already collapsed.
        /// </summary>
        private void HidePrinting()
        {
            PrintButton.Visibility = Visibility.Visible;
            PrintingPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// After success the print button stays collapsed, so there is no further print from this
        /// page.
        /// </summary>
        private void ShowSuccess()
        {
            PrintButton.Visibility = Visibility.Collapsed;
            PrintingPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Visible;
            SuccessText.Text = Messages.Wizard.TestPrintSuccess;
        }

        /// <summary>
        /// Replaces any earlier message rather than adding to it.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorInfoBar.Message = message;
            ErrorInfoBar.IsOpen = true;
        }

        #endregion
        #region Навигация

        /// <summary>
        /// The same delegation as on the profile page; the test print result does not block moving
        /// back or forward.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _wizardWindow?.GoToPreviousStep();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            _wizardWindow?.GoToNextStep();
        }

        #endregion
    }
}

/*
 * Runs the license activation step of a welcome wizard. It takes the wizard window from the
 * navigation parameter, fills in any key saved in the wizard context, and goes straight to the
 * success panel if the license service already reports a licensed state. On activate, it trims the
 * key, stores it in the context, then runs a timed status animation alongside the service's
 * activation call and waits for both. A licensed result shows success for one second and advances
 * the wizard, while a failed result or an exception brings back the input controls and opens the
 * error bar.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using pridevio.Services;
using pridevio.Windows.Wizard;
using pridevio.Helpers;

namespace pridevio.Windows.Wizard
{
    public sealed partial class ActivationPage : Page
    {
        private WelcomeWizardWindow? _wizardWindow;
        /// <summary>
        /// Set for the whole activation attempt and cleared in finally, so a second click during
        /// any of the awaits returns at once.
        /// </summary>
        private bool _isActivating;

        public ActivationPage()
        {
            InitializeComponent();
            ApplyLocalization();
        }

        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The window is null when the parameter is anything else; every later use goes through
            // null-conditional access, so the page then behaves as if no license service exists.
            _wizardWindow = e.Parameter as WelcomeWizardWindow;

            if (!string.IsNullOrEmpty(_wizardWindow?.Context.LicenseKey))
            {
                LicenseKeyTextBox.Text = _wizardWindow.Context.LicenseKey;
            }

            // 检查是否已经激活
            if (_wizardWindow?.LicenseService?.Snapshot.State.IsLicensed == true)
            {
                ShowSuccess();
            }
        }

        private void ApplyLocalization()
        {
            TitleText.Text = Messages.Wizard.ActivationTitle;
            InstructionText.Text = Messages.Wizard.ActivationInstruction;
            LicenseKeyTextBox.PlaceholderText = Messages.Wizard.ActivationPlaceholder;
            ActivateButton.Content = Messages.Wizard.ActivationButton;
            BackButton.Content = Messages.Wizard.ButtonBack;
        }

        private void LicenseKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ErrorInfoBar.IsOpen = false;
            // Each edit closes the error bar, so an old failure message disappears once the key
            // changes.
            ActivateButton.IsEnabled = !string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text);
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isActivating) return;

            var licenseKey = LicenseKeyTextBox.Text.Trim();
            if (string.IsNullOrEmpty(licenseKey))
            {
                ShowError(Messages.Wizard.ErrorEmpty);
                return;
            }

            _isActivating = true;
            
            // 开始激活，立即切换到激活加载状态
            SetUIEnabled(false);
            ShowLoading();

            try
            {
                // 保存授权码到context
                if (_wizardWindow != null)
                {
                    _wizardWindow.Context.LicenseKey = licenseKey;
                }

                // 执行激活
                var licenseService = _wizardWindow?.LicenseService;
                if (licenseService != null)
                {
                    // 并行运行动画和激活
                    var animationTask = AnimateLoadingStatus();
                    var activateTask = licenseService.ActivateAsync(licenseKey);

                    // WhenAll waits for both tasks, so the loading phase lasts at least the
                    // animation's four seconds even if activation finishes sooner; if activation
                    // throws, WhenAll rethrows and the catch below restores the form.
                    await Task.WhenAll(animationTask, activateTask);

                    // Result does not block here because WhenAll has already completed the task.
                    var snapshot = activateTask.Result;

                    if (snapshot.State.IsLicensed)
                    {
                        ShowSuccess();
                        await Task.Delay(1000); // 显示成功状态1秒
                        _wizardWindow?.GoToNextStep();
                    }
                    else
                    {
                        HideLoading();
                        // Uses a generic failure text when the snapshot carries no message of its
                        // own.
                        ShowError(snapshot.State.Message ?? Messages.LicenseDialog.ErrorActivationFailed);
                        SetUIEnabled(true);
                    }
                }
                else
                {
                    // 演示模式 - 模拟激活动画
                    await AnimateLoadingStatus();
                    // With no license service, success follows the full animation without any key
                    // check.
                    ShowSuccess();
                    await Task.Delay(1000);
                    _wizardWindow?.GoToNextStep();
                }
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowError(ex.Message);
                SetUIEnabled(true);
            }
            finally
            {
                // Runs on every path, including after GoToNextStep, so the flag never stays set.
                _isActivating = false;
            }
        }

        /// <summary>
        /// Shows each of the four status texts for one second in turn, about four seconds in all;
        /// the sequence does not depend on the activation's progress or outcome.
        /// </summary>
        private async Task AnimateLoadingStatus()
        {
            string[] statuses = {
                Messages.Wizard.StatusChecking,
                Messages.Wizard.StatusConnecting,
                Messages.Wizard.StatusVerifying,
                Messages.Wizard.StatusActivating
            };

            foreach (var status in statuses)
            {
                LoadingStatusText.Text = status;
                await Task.Delay(1000);
            }
        }

        private void ShowLoading()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            SuccessPanel.Visibility = Visibility.Collapsed;
            LicenseKeyTextBox.Visibility = Visibility.Collapsed;
            ActivateButton.Visibility = Visibility.Collapsed;
            InstructionText.Visibility = Visibility.Collapsed;
        }

        private void HideLoading()
        {
            // SuccessPanel is left as it is here; only ShowLoading and ShowSuccess change its
            // visibility.
            LoadingPanel.Visibility = Visibility.Collapsed;
            LicenseKeyTextBox.Visibility = Visibility.Visible;
            ActivateButton.Visibility = Visibility.Visible;
            InstructionText.Visibility = Visibility.Visible;
        }

        private void ShowSuccess()
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Visible;
            LicenseKeyTextBox.Visibility = Visibility.Collapsed;
            ActivateButton.Visibility = Visibility.Collapsed;
            InstructionText.Visibility = Visibility.Collapsed;
            SuccessText.Text = Messages.Wizard.StatusSuccess;
        }

        private void ShowError(string message)
        {
            ErrorInfoBar.Message = message;
            ErrorInfoBar.IsOpen = true;
        }

        private void SetUIEnabled(bool enabled)
        {
            LicenseKeyTextBox.IsEnabled = enabled;
            // Even when re-enabling, the button stays off for a blank box, the same rule
            // TextChanged applies.
            ActivateButton.IsEnabled = enabled && !string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text);
            BackButton.IsEnabled = enabled;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _wizardWindow?.GoToPreviousStep();
        }
    }
}

/*
 * Fills a combo box with printer names from the wizard window's print service and pre-selects a
 * known one. A choice is written to three places at once: the wizard context, the saved settings
 * (saved immediately) and the print service. Pre-selection prefers the saved settings name, then
 * the context name, and each is used only if it appears in the current list. The Next button is
 * enabled only while an item is selected, and the refresh button re-runs the same loading with a
 * progress indicator shown.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using pridevio.Helpers;
using pridevio.Services;

namespace pridevio.Windows.Wizard;

/// <summary>
/// Printer selection page — allows user to select a printer from available Windows printers.
/// </summary>
public sealed partial class PrinterSelectionPage : Page
{
    /// <summary>
    /// Set from the navigation parameter before LoadPrinters runs; when null, no printers are
    /// listed and the navigation buttons do nothing.
    /// </summary>
    private WelcomeWizardWindow? _wizardWindow;

    public PrinterSelectionPage()
    {
        InitializeComponent();
        ApplyLocalization();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _wizardWindow = e.Parameter as WelcomeWizardWindow;
        LoadPrinters();
    }

    private void ApplyLocalization()
    {
        TitleText.Text = Messages.Wizard.PrinterTitle;
        InstructionText.Text = Messages.Wizard.PrinterInstruction;
        HintText.Text = Messages.Wizard.PrinterHint;
        NoPrintersText.Text = Messages.Wizard.PrinterNoPrinters;
        BackButton.Content = Messages.Wizard.ButtonBack;
        NextButton.Content = Messages.Wizard.ButtonNext;
    }

    private void LoadPrinters()
    {
        // Clearing first keeps a refresh from appending duplicates and leaves no selection until
        // one is re-applied below.
        PrinterComboBox.Items.Clear();
        PrinterComboBox.PlaceholderText = Messages.Wizard.PrinterSelectPlaceholder;

        var printerService = _wizardWindow?.PrintService;
        if (printerService != null)
        {
            var printers = printerService.GetAvailablePrinters();
            if (printers.Length > 0)
            {
                foreach (var printer in printers)
                {
                    PrinterComboBox.Items.Add(printer);
                }

                // Select current printer if set
                var savedPrinter = _wizardWindow?.SettingsService?.Settings.PrinterSettings.PrinterName;
                // A saved name that is not in the current list is skipped, for example after that
                // printer was removed; the context name is then tried, and if neither matches
                // nothing is selected and Next stays disabled.
                if (!string.IsNullOrEmpty(savedPrinter) && printers.Contains(savedPrinter))
                {
                    PrinterComboBox.SelectedItem = savedPrinter;
                }
                else if (!string.IsNullOrEmpty(_wizardWindow?.Context.SelectedPrinter) &&
                         printers.Contains(_wizardWindow.Context.SelectedPrinter))
                {
                    PrinterComboBox.SelectedItem = _wizardWindow.Context.SelectedPrinter;
                }

                PrinterComboBox.Visibility = Visibility.Visible;
                NoPrintersText.Visibility = Visibility.Collapsed;
            }
            else
            {
                ShowNoPrinters();
            }
        }
        else
        {
            // Without a print service the empty combo box is still shown rather than the
            // no-printers text; the cleared selection keeps Next disabled through
            // UpdateNextButtonState.
            PrinterComboBox.Visibility = Visibility.Visible;
            NoPrintersText.Visibility = Visibility.Collapsed;
        }

        UpdateNextButtonState();
    }

    private void ShowNoPrinters()
    {
        PrinterComboBox.Visibility = Visibility.Collapsed;
        NoPrintersText.Visibility = Visibility.Visible;
        NextButton.IsEnabled = false;
    }

    private void PrinterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection gives null here, so nothing is written and only the button state is
        // updated.
        var selected = PrinterComboBox.SelectedItem as string;
        if (!string.IsNullOrEmpty(selected))
        {
            if (_wizardWindow != null)
            {
                _wizardWindow.Context.SelectedPrinter = selected;
            }
            
            // Save to settings immediately
            if (_wizardWindow?.SettingsService != null)
            {
                _wizardWindow.SettingsService.Settings.PrinterSettings.PrinterName = selected;
                // Saving on every selection change persists the choice even if the wizard is not
                // finished.
                _wizardWindow.SettingsService.Save();
            }
            
            _wizardWindow?.PrintService?.SetPrinter(selected);
        }
        UpdateNextButtonState();
    }

    private void UpdateNextButtonState()
    {
        NextButton.IsEnabled = PrinterComboBox.SelectedItem != null;
    }

    /// <summary>
    /// The button is disabled for the whole refresh so a second click cannot start an overlapping
    /// reload.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshButton.IsEnabled = false;
        RefreshIcon.Visibility = Visibility.Collapsed;
        RefreshProgress.Visibility = Visibility.Visible;
        RefreshProgress.IsActive = true;

        // Re-enumerate printers with visual feedback
        await System.Threading.Tasks.Task.Delay(500);
        // The 500 ms delay keeps the progress ring visible long enough to notice; the reload
        // itself then runs synchronously on the UI thread.
        LoadPrinters();

        RefreshProgress.IsActive = false;
        RefreshProgress.Visibility = Visibility.Collapsed;
        RefreshIcon.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = true;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _wizardWindow?.GoToPreviousStep();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // Advancing is delegated to the wizard window; the selection was already stored when it
        // changed.
        _wizardWindow?.GoToNextStep();
    }
}

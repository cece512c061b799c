/*
 * Fills the texts of the label-editor row from localized resources and reports whether the layout
 * editor popup is open.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace pridevio
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Открыт ли попап редактора разметки.
        /// </summary>
        internal bool IsLabelEditorOpen => _labelEditorPopup?.IsOpen == true;

        /// <summary>
        /// Заполняет подписи строки редактора разметки и обновляет её состояние.
        /// </summary>
        private void PopulateLabelEditorRow()
        {
            // Returns until both the label and the button exist.
            if (LabelEditorLabel is null || LabelEditorButton is null)
            {
                return;
            }

            LabelEditorLabel.Text = GetString("MainWindow_LabelEditorLabel");
            LabelEditorButtonText.Text = GetString("MainWindow_LabelEditorButton");
            AutomationProperties.SetName(LabelEditorButton, GetString("MainWindow_LabelEditorA11yName"));
            // The tip text is optional and is filled only when present.
            if (LabelEditorTipText is not null)
            {
                LabelEditorTipText.Text = GetString("MainWindow_LabelEditorTip");
            }

            // The row's state is refreshed after its texts are set.
            UpdateLabelEditorRow();
        }
    }
}

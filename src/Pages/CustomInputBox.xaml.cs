/*
 * Modal dialog for editing one entry's title, sound, time interval, mode and list of extra codes.
 * The constructor fills the controls from the caller's values. On save, each newly selected code
 * is awaited through Globals.MainPage.InvokeInstrument, one at a time, using the stored hyper
 * flag. The control values are then copied into the Result properties, which the caller reads
 * after the dialog closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid.LookUp;
using System.Linq;
using TellaLor.Models;


namespace TellaLor.Pages
{
    public partial class CustomInputBox : Window
    {
        public string ResultTitle { get; private set; }
        public string ResultSound { get; private set; }
        public string ResultAdditionalIDs { get; private set; }
        public int ResultTimeInterval { get; private set; }
        public string ResultMode { get; private set; }
        bool IsHyperOn { get; set; }


        /// <summary>
        /// ResultAdditionalIDs starts as the original comma-joined string, so saving can tell new
        /// codes from existing ones. It keeps this value if the dialog is cancelled.
        /// </summary>
        public CustomInputBox(string title, string sound, string additionalIds, int timeInterval, string mode, string codeID, bool hypermode)
        {
            InitializeComponent();
            txtcurrentsymbol.Text = codeID;

            TitleTextBox.Text = title;
            cbSounds.SelectedValue = sound;
            cbTimeInterval.SelectedValue = timeInterval.ToString();
            // Splitting turns "A,B" into ["A","B"], which preselects both codes in the
            // multi-select lookup.
            defaultLookUpEdit.EditValue = additionalIds.Split(',');
            cbMode.SelectedValue = mode;
            IsHyperOn = hypermode;
            ResultAdditionalIDs = additionalIds;
            
           
        }

        /// <summary>
        /// The dialog stays open until every InvokeInstrument call has finished, because
        /// DialogResult is set only after the awaits.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Retrieve the IDs entered
            var selectedValues = defaultLookUpEdit.EditValue as IEnumerable<object>;
            // If EditValue is not an enumerable, for example when nothing is selected,
            // ResultAdditionalIDs keeps the value set in the constructor.
            if (selectedValues != null)
            {
                foreach (var value in selectedValues)
                {

                    // Codes already in the list are tracked already; only new ones are fetched.
                    if (ResultAdditionalIDs == null || !ResultAdditionalIDs.Split(',').Contains(value))
                    {
                        await Globals.MainPage.InvokeInstrument(value.ToString(), IsHyperOn);
                    }
                }

                // Joined with ",", as the constructor and StrikeControl split it.
                ResultAdditionalIDs = string.Join(",", selectedValues);
            }
            ResultTitle = TitleTextBox.Text;
            ResultMode = Convert.ToString(cbMode.SelectedValue);
            ResultSound = Convert.ToString(cbSounds.SelectedValue);
            // The selected value, such as the string "30", is parsed to 30.
            ResultTimeInterval = Convert.ToInt32(cbTimeInterval.SelectedValue);
            
            DialogResult = true; // Close the dialog with a success result
            this.Close();
        }

        private void defaultLookUpEdit_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is LookUpEdit lookUpEdit)
            {
                // Items are listed in ascending Code order.
                lookUpEdit.ItemsSource = Globals.AllInstruments.OrderBy(u => u.Code);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void defaultLookUpEdit_PopupClosed(object sender, ClosePopupEventArgs e)
        {

            var selectedValues = defaultLookUpEdit.EditValue as IEnumerable<object>;

            int itmcount = 0;

            if (selectedValues != null)
            {
                List<string> selectedIds = new List<string>();

                foreach (var value in selectedValues)
                {
                    selectedIds.Add(value.ToString());
                    itmcount++;
                }

                string selId = String.Join(" + ", selectedIds);
                // Selecting A, B and C shows the text "( A + B + C ) / 3".
                this.defaultLookUpEdit.Text = $"( {selId} ) / {itmcount}";
            }
        }
    }
}

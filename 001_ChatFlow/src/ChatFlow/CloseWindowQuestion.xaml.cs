/*
 * Modal dialog that asks what closing the main window should do and returns the choice as a
 * CloseWindowAnswer. Buttons set dialogReturn before closing, and the hidden ShowDialog reads it
 * once the modal loop ends, so closing the dialog any other way yields Cancel. With Remember
 * checked, the chosen option is also saved in Settings.
 */
namespace ChatFlow {
    public partial class CloseWindowQuestion {
        #region Fields(1)

        private CloseWindowAnswer dialogReturn = CloseWindowAnswer.Cancel;

        #endregion Fields

        #region Properties(1)

        public enum CloseWindowAnswer {
            Minimize, Cancel, Exit
        }

        #endregion Properties

        #region Methods(5)

        // Public Methods (2) 

        /// <summary>
        /// Initializes a new instance of the CloseWindowQuestion class.
        /// </summary>
        public CloseWindowQuestion() {
            InitializeComponent();
            // Windows 7 and later preselect the second option and show a separate variant of it;
            // older systems preselect the first.
            if (Settings.Win7OrHigher) {
                CloseAction.SelectedIndex = 1;
                CloseAction2.Visibility = System.Windows.Visibility.Collapsed;
                CloseAction2Win7.Visibility = System.Windows.Visibility.Visible;
            } else {
                CloseAction.SelectedIndex = 0;
                CloseAction2.Visibility = System.Windows.Visibility.Visible;
                CloseAction2Win7.Visibility = System.Windows.Visibility.Collapsed;
            }
            OkButton.Focus();
        }

        private void Button_Click_1(object sender, System.Windows.RoutedEventArgs e) {
            // Minimizes without saving any preference.
            dialogReturn = CloseWindowAnswer.Minimize;
            Close();
        }

        /// <summary>
        /// Shows the dialog.
        /// </summary>
        /// <returns></returns>
        public new CloseWindowAnswer ShowDialog() {
            // Returns only after the dialog closes, so dialogReturn holds the answer set by the
            // clicked button.
            base.ShowDialog();
            return dialogReturn;
        }

        // Private Methods (3) 

        private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Indices 0 and 1 both minimize but store different CloseAction values; index 2 exits.
            // Settings are saved only when Remember is checked, and a null check state counts as
            // unchecked. With no selection, dialogReturn stays Cancel.
            switch (CloseAction.SelectedIndex) {
                case 0:
                    if (Remember.IsChecked != null && (bool)Remember.IsChecked) {
                        Settings.Values.CloseAction = 1;
                        Settings.Save();
                    }
                    dialogReturn = CloseWindowAnswer.Minimize;
                    Close();
                    break;
                case 1:
                    if (Remember.IsChecked != null && (bool)Remember.IsChecked) {
                        Settings.Values.CloseAction = 2;
                        Settings.Save();
                    }
                    dialogReturn = CloseWindowAnswer.Minimize;
                    Close();
                    break;
                case 2:
                    if (Remember.IsChecked != null && (bool)Remember.IsChecked) {
                        Settings.Values.CloseAction = 3;
                        Settings.Save();
                    }
                    dialogReturn = CloseWindowAnswer.Exit;
                    Close();
                    break;
                default:
                    Close();
                    break;
            }

        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            Close();
        }
        #endregion Methods
    }
}

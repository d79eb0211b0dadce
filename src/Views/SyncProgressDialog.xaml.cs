using System.Windows;

namespace BelmeTia.Views
{
    /// <summary>
    /// Shows the progress and the log of a sync; MainWindowVm fills it and enables the close
    /// button when the sync ends.
    /// </summary>
    public partial class SyncProgressDialog : Window
    {
        public SyncProgressDialog()
        {
            this.InitializeComponent();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

using System.Windows;

namespace BelmeTia.Views
{
    /// <summary>
    /// Shown while LanleLio waits for Drarovik Style to close; App closes it.
    /// </summary>
    public partial class StartWaitDialog : Window
    {
        public StartWaitDialog()
        {
            this.InitializeComponent();
        }
    }
}

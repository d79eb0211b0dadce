/*
 * Code-behind for the settings window, which talks to its view model only through dynamic member
 * lookups. Those lookups are resolved at run time, so renaming Password, CryptPass, applyIdCommand
 * or OpenAppDirCommand breaks only when the matching handler runs. On load it copies the two
 * secrets into the password boxes. OK packs every field into one positional string array for
 * applyIdCommand and then closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelmeTia.Views
{
    /// <summary>
    /// The settings window. Its DataContext is the main window's MainWindowVm; OK hands the values
    /// to applyIdCommand in the order that the command reads.
    /// </summary>
    public partial class Pref : Window
    {
        public Pref()
        {
            this.InitializeComponent();
        }

        private void Pref_Loaded(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            // PasswordBox.Password is not a dependency property, so both secrets are copied in by
            // hand here rather than bound in XAML.
            passwordBox.Password = model.Password;
            cryptPassBox.Password = model.CryptPass;
        }

        private static string flag(CheckBox checkBox)
        {
            // IsChecked is a bool?, so an indeterminate (null) box is sent as "false".
            return checkBox.IsChecked == true ? "true" : "false";
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            // Position is the only thing that tells the command which value is which. The fifth
            // slot is always an empty string, and the crypt level is the combo's index, which is
            // -1 when nothing is selected. A new field must go into the slot the command reads,
            // and no existing slot may move.
            model.applyIdCommand.Execute(new string[] {
                idBox.Text,
                passwordBox.Password,
                exePathBox.Text,
                flag(fetchDatCheck),
                "",
                flag(syncPostsCheck),
                flag(useCryptCheck),
                cryptPassBox.Password,
                flag(useProxyCheck),
                flag(fetchMachiCheck),
                flag(fetchShitarabaCheck),
                cryptLevelCombo.SelectedIndex.ToString(),
                flag(addFavToTabCheck),
                proxyHostBox.Text,
                proxyPortBox.Text
            });
            this.Close();
        }

        private void OpenAppDir_Click(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            model.OpenAppDirCommand.Execute(null);
        }
    }
}

/*
 * Sets the window title from the executing assembly's file version once the window has loaded, and
 * forwards menu, mouse and checkbox actions to the view model held in DataContext. That model is
 * reached through dynamic, so each command name is resolved only when its handler runs. Delete
 * handlers hand Thread items from the tab grid to one delete command, and one handler opens a
 * settings window that shares the same model.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelmeTia.Views;

namespace BelmeTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {

            this.InitializeComponent();
            this.Loaded += MainWindow_Loaded;
        }


        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Reads the Win32 file version resource of the executing assembly's file, so the title
            // follows the file version rather than the assembly version.
            var ver = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            var verStr = ver.FileMajorPart + "." + ver.FileMinorPart;
            // ビルド番号はリリースバージョンだけに表示する。
            if (ver.FileBuildPart > 0)
            {
                // For example, file version 1.4.0 gives "1.4", while 1.4.2 gives "1.4.2"; the
                // revision part is never shown.
                verStr += "." + ver.FileBuildPart;
            }
            this.Title = "LanleLio " + verStr;
        }
        private void 設定_Click(object sender, RoutedEventArgs e)
        {
            Pref pref = new Pref();
            // The settings window gets the same view model object, so changes made there act on
            // the model this window shows.
            pref.DataContext = this.DataContext;
            pref.Show();
        }


        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            // Deletes every row currently selected in tabGrid2; Cast yields a lazy sequence that
            // converts each item to Thread only as the command enumerates it.
            model.DeleteTabThreadsCommand.Execute(tabGrid2.SelectedItems.Cast<Thread>());
        }
        private void MenuItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a middle-button press deletes, and only the row that raised the event, wrapped
            // in a one-item list.
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                var dr = (DataGridRow)sender;
                dynamic model = this.DataContext;
                model.DeleteTabThreadsCommand.Execute(new List<Thread>() { (Thread)dr.Item });
            }
        }

        private void MenuItem_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void MenuItem_MouseDown_1(object sender, MouseButtonEventArgs e)
        {
        }
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
        }
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            // Each checkbox pair below follows this pattern with its own check-all command,
            // sending true when checked and false when unchecked.
            model.CheckAllTabThreadsCommand.Execute(true);
        }
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            model.CheckAllTabThreadsCommand.Execute(false);
        }
        private void CheckBox_Checked_1(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            model.CheckAllTabThreadsLogCommand.Execute(true);
        }
        private void CheckBox_Unchecked_1(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            model.CheckAllTabThreadsLogCommand.Execute(false);
        }
        private void CheckBox_Checked_2(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            model.CheckAllFavThreadsCommand.Execute(true);
        }
        private void CheckBox_Unchecked_2(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            model.CheckAllFavThreadsCommand.Execute(false);
        }
        private void CheckBox_Checked_3(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            model.CheckAllFavThreadsLogCommand.Execute(true);
        }
        private void CheckBox_Unchecked_3(object sender, RoutedEventArgs e)
        {
            dynamic model = this.DataContext;
            model.CheckAllFavThreadsLogCommand.Execute(false);
        }

        private void GotoSync2ch(object sender, RoutedEventArgs e)
        {
            Process.Start("http://sync2ch.com/?c=j");
        }
    }
}

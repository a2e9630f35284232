/*
 * Lists the saved profiles by display name and lets the user add, edit or delete them, handing the
 * editing to ProfileWindow. This window hides while an editor is open. The editor shows it again
 * when it closes and calls RefreshList after a save. When this window closes, the main window
 * relists its profiles and adapters and shows itself again.
 */
using MahApps.Metro.Controls;
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;

namespace IP_Switcher
{
    /// <summary>
    /// Interaction logic for ProfilesWindow.xaml
    /// </summary>
    public partial class ProfilesWindow : MetroWindow
    {
        MainWindow mainwindow;

        public ProfilesWindow(MainWindow p_mainwindow)
        {
            InitializeComponent();

            LoadDirectory();

            mainwindow = p_mainwindow;
        }

        private void LoadDirectory()
        {
            listBoxProfile.Items.Clear();

            // The folder is not created here; MainWindow's LoadProfiles creates it before this
            // window can be opened from it.
            string base_dir = AppDomain.CurrentDomain.BaseDirectory + "profiles\\";
            DirectoryInfo dinfo = new DirectoryInfo(base_dir);

            FileInfo[] Files = dinfo.GetFiles("*.json");

            foreach (FileInfo file in Files)
            {
                listBoxProfile.Items.Add(file.Name.Replace("_", " ").Replace(".json", ""));
            }
        }

        public void RefreshList()
        {
            this.LoadDirectory();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The list is refreshed before Show, so profiles added or deleted here appear when the
            // main window returns.
            this.mainwindow.RefreshList();
            this.mainwindow.Show();
        }

        private void button_add_Click(object sender, RoutedEventArgs e)
        {
            ProfileWindow win = new ProfileWindow(this);
            win.Show();
            this.Hide();
        }

        private void button_edit_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxProfile.SelectedItem != null)
            {
                // The selected display name is passed on, and ProfileWindow turns its spaces back
                // into underscores to find the file.
                ProfileWindow win = new ProfileWindow(this, listBoxProfile.SelectedItem.ToString());
                win.Show();
                this.Hide();
            }
            else
            {
                // With no selection, Edit behaves like Add and opens a blank editor.
                ProfileWindow win = new ProfileWindow(this);
                win.Show();
                this.Hide();
            }
        }

        private void button_delete_Click(object sender, RoutedEventArgs e)
        {
            if (listBoxProfile.SelectedItem != null)
            {
                string base_dir = AppDomain.CurrentDomain.BaseDirectory + "profiles\\";

                string profile_name = listBoxProfile.SelectedItem.ToString();
                // "Home Office" maps to Home_Office.json. File.Delete does not throw when that
                // file is already gone.
                profile_name = profile_name.Replace(" ", "_") + ".json";
                System.IO.File.Delete(base_dir + profile_name);
                RefreshList();
            }
        }
    }
}

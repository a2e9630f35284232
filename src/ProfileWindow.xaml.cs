/*
 * Creates or edits one profile and saves it as a JSON file in the profiles folder beside the
 * executable. Opened with a name, it loads that file into the text boxes and locks the name box,
 * so saving overwrites the same file. Opened without a name, it starts blank. Saving checks the
 * fields, writes the file, makes the profiles window relist its folder and closes. Closing,
 * whether after a save or not, shows the profiles window again.
 */
using MahApps.Metro.Controls;
using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace IP_Switcher
{
    /// <summary>
    /// Shape of one profile file. Empty strings mark unset fields, which MainWindow reads as DHCP,
    /// unchanged DNS or no proxy.
    /// </summary>
    [Serializable]
    public class Profile
    {
        public String ProfileName { get; set; }
        public String IPAddress { get; set; }
        public String SubnetMask { get; set; }
        public String DefaultGateway { get; set; }
        public String PrimaryDNS { get; set; }
        public String SecondaryDNS { get; set; }
        public String ProxyAddress { get; set; }
    }

    /// <summary>
    /// Interaction logic for ProfileWindow.xaml
    /// </summary>
    public partial class ProfileWindow : MetroWindow
    {
        ProfilesWindow profileswindow;

        public ProfileWindow(ProfilesWindow p_profileswindow, string p_profilename = "")
        {
            InitializeComponent();

            profileswindow = p_profileswindow;

            // The default empty name means a new profile. A given name loads that profile for
            // editing.
            if (p_profilename != "")
            {
                bindUI(p_profilename);

                // The name is locked while editing because it fixes the file name that the save
                // writes.
                textProfileName.IsEnabled = false;
                textIPAddress.Focus();
            }
            else
                textProfileName.Focus();
        }

        private void bindUI(String p_profilename)
        {
            string base_dir, profile_name = p_profilename.Replace(" ", "_");
            base_dir = AppDomain.CurrentDomain.BaseDirectory;

            String file = base_dir + "profiles\\" + profile_name + ".json";

            string contents;
            StreamReader sr = new StreamReader(file);
            contents = sr.ReadToEnd();

            sr.Close();

            // JSON
            JavaScriptSerializer json = new JavaScriptSerializer();
            Profile loaded_profile = json.Deserialize<Profile>(contents);

            // Underscores in the stored name are shown as spaces, matching how the lists display
            // file names.
            textProfileName.Text = loaded_profile.ProfileName.Replace("_", " ");
            textIPAddress.Text = loaded_profile.IPAddress;
            textSubnetMask.Text = loaded_profile.SubnetMask;
            textDefaultGateway.Text = loaded_profile.DefaultGateway;
            textPrimaryDNS.Text = loaded_profile.PrimaryDNS;
            textSecondaryDNS.Text = loaded_profile.SecondaryDNS;
            textProxyAddress.Text = loaded_profile.ProxyAddress;
        }

        /// <summary>
        /// Checks fields in order and stops at the first invalid one, which gets focus. The name
        /// must not be blank; the proxy address is not checked.
        /// </summary>
        private void buttonSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrWhiteSpace(textProfileName.Text))
                textProfileName.Focus();
            else if (properIP(textIPAddress) && properIP(textSubnetMask) && properIP(textDefaultGateway) && properIP(textPrimaryDNS) && properIP(textSecondaryDNS)) {
                Profile profile = new Profile();
                profile.ProfileName = textProfileName.Text;
                profile.IPAddress = textIPAddress.Text;
                profile.SubnetMask = textSubnetMask.Text;
                profile.DefaultGateway = textDefaultGateway.Text;
                profile.PrimaryDNS = textPrimaryDNS.Text;
                profile.SecondaryDNS = textSecondaryDNS.Text;
                profile.ProxyAddress = textProxyAddress.Text;

                // "Home Office" is saved as profiles\Home_Office.json, and an existing file with
                // that name is overwritten without asking.
                string base_dir, profile_name = profile.ProfileName.Replace(" ", "_");
                base_dir = AppDomain.CurrentDomain.BaseDirectory;

                String file = base_dir + "profiles\\" + profile_name + ".json";

                StreamWriter sw = new StreamWriter(file, false);
                JavaScriptSerializer json = new JavaScriptSerializer();
                sw.WriteLine(json.Serialize(profile));
                sw.Close();

                // The list is refreshed before Close, and Close then raises Window_Closing, which
                // shows the refreshed profiles window.
                profileswindow.RefreshList();
                this.Close();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.profileswindow.Show();
        }

        private bool properIP(TextBox input) {
            String ip = input.Text;
            // An empty field is accepted because every address is optional. A non-empty one must
            // parse with IPAddress.TryParse, which accepts IPv4 and IPv6 text, and on failure that
            // box takes focus.
            if (ip == "") return true;

            IPAddress address;
            if (IPAddress.TryParse(ip, out address))
            {
                return true;
            }
            else
            {
                input.Focus();
                return false;
            }
        }
    }
}

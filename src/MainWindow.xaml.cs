/*
 * Switches a Windows network adapter between static and DHCP addressing and turns the current
 * user's WinINet proxy on or off, using profiles stored as JSON files in a profiles folder beside
 * the executable. At load it fills two combo boxes, one with Ethernet and Wi-Fi adapter names and
 * one with profile names, then reselects the adapter and profile remembered in settings.json. That
 * file is rewritten when the window closes. Applying a profile runs netsh once per setting, each
 * run finishing before the next starts, and then writes the proxy values to the registry. The
 * proxy button label is recomputed from the registry after every proxy change, so it follows the
 * real state rather than a stored flag.
 */
using MahApps.Metro.Controls;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace IP_Switcher
{
    /// <summary>
    /// Shape of settings.json: the adapter and profile names selected when the main window last
    /// closed. Either stays null when its list had no selection.
    /// </summary>
    [Serializable]
    public class Settings
    {
        public String SelectedAdapter { get; set; }
        public String SelectedProfile { get; set; }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// WinINet option numbers passed to InternetSetOption after the registry is written: 39
        /// signals that the settings changed, and 37 makes running WinINet clients reload them.
        /// </summary>
        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;
        /// <summary>
        /// Hold the results of the two InternetSetOption calls made by the last proxy change.
        /// </summary>
        bool settingsReturn, refreshReturn;

        // We have to do this to set proxy
        [DllImport("wininet.dll")]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr
                lpBuffer, int dwBufferLength);

        public MainWindow()
        {
            // The controls must exist before BindUI and RefreshList read the registry and fill
            // them.
            InitializeComponent();

            BindUI();
            RefreshList();
        }

        /// <summary>
        /// Sets the label from the registry: "Disable Proxy" when ProxyEnable is 1, otherwise
        /// "Enable Proxy", so the label names what a click will do.
        /// </summary>
        public void BindUI()
        {
            if (isProxyEnabled() == true)
            {
                button_proxy.Content = "Disable Proxy";
            }
            else
            {
                button_proxy.Content = "Enable Proxy";
            }
        }

        /// <summary>
        /// Lists are filled before the saved selection is restored, because filling clears each
        /// combo box and would drop an earlier selection. ProfilesWindow calls this when it closes,
        /// so added or deleted profiles appear here.
        /// </summary>
        public void RefreshList()
        {
            LoadProfiles();
            LoadAdapters();

            Settings loaded_settings = loadSettings();
            if (loaded_settings != null)
            {
                comboBoxAdapter.SelectedValue = loaded_settings.SelectedAdapter;
                comboBoxProfiles.SelectedValue = loaded_settings.SelectedProfile;
            }
        }

        /// <summary>
        /// Lists interface connection names, which are the names the netsh commands and the
        /// selection handler below look up.
        /// </summary>
        private void LoadAdapters()
        {
            comboBoxAdapter.Items.Clear();
            foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (i.NetworkInterfaceType == NetworkInterfaceType.Ethernet || i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    comboBoxAdapter.Items.Add(i.Name);
                }
            }
        }

        /// <summary>
        /// Creates the profiles folder on first run, so GetFiles below and the profiles window can
        /// list it.
        /// </summary>
        private void LoadProfiles()
        {
            comboBoxProfiles.Items.Clear();

            string base_dir = AppDomain.CurrentDomain.BaseDirectory + "profiles\\";
            bool exists = System.IO.Directory.Exists(base_dir);
            if (!exists)
                System.IO.Directory.CreateDirectory(base_dir);

            DirectoryInfo dinfo = new DirectoryInfo(base_dir);

            FileInfo[] Files = dinfo.GetFiles("*.json");

            foreach (FileInfo file in Files)
            {
                // Reverses the file naming: underscores become spaces and ".json" is removed, so
                // "Home_Office.json" shows as "Home Office" and loadProfile maps it back.
                comboBoxProfiles.Items.Add(file.Name.Replace("_", " ").Replace(".json", ""));
            }
        }

        private void button_editprofile_Click(object sender, RoutedEventArgs e)
        {
            // The main window is hidden, not closed; ProfilesWindow refreshes it and shows it
            // again when it closes.
            ProfilesWindow win = new ProfilesWindow(this);
            win.Show();

            // Hide this window.
            this.Hide();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stores the current selections so the next start reselects them.
            saveSettings();
        }

        private void button_dhcp_Click(object sender, RoutedEventArgs e)
        {
            // With no adapter selected the click only moves focus to the adapter list. Otherwise
            // both the address and the DNS are set back to DHCP.
            if (comboBoxAdapter.SelectedItem == null)
                comboBoxAdapter.Focus();
            else
            {
                callNetsh("interface ip set address \"" + netshQuoted(comboBoxAdapter.SelectedValue.ToString()) + "\" dhcp");
                callNetsh("interface ip set dns \"" + netshQuoted(comboBoxAdapter.SelectedValue.ToString()) + "\" dhcp");

                labelStatus.Text = "Ip Address and DNS settings is now on DHCP for " + comboBoxAdapter.SelectedValue.ToString();
            }
        }

        private void button_proxy_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the proxy. When it is off, the address comes from the selected profile, and
            // a profile with an empty proxy address leaves the proxy off and reports that.
            if (isProxyEnabled() == true)
            {
                disableProxy();
                BindUI();
            }
            else
            {
                if (comboBoxProfiles.SelectedItem == null)
                    comboBoxProfiles.Focus();
                else
                {
                    Profile loaded_profile = loadProfile(comboBoxProfiles.SelectedValue.ToString());

                    if (loaded_profile.ProxyAddress != "")
                    {
                        // Set the server key..
                        enableProxy(loaded_profile.ProxyAddress);
                        labelStatus.Text = "Proxy has been set to " + loaded_profile.ProxyAddress;

                        BindUI();
                    }
                    else
                    {
                        labelStatus.Text = "Profile " + comboBoxProfiles.SelectedValue + " does not have a proxy settings";
                    }
                }
            }
        }

        private void button_applyprofile_Click(object sender, RoutedEventArgs e)
        {
            if (comboBoxAdapter.SelectedItem == null)
                comboBoxAdapter.Focus();
            else if (comboBoxProfiles.SelectedItem == null)
                comboBoxProfiles.Focus();
            else
            {
                Profile loaded_profile = loadProfile(comboBoxProfiles.SelectedValue.ToString());

                string ip_address_used = "";
                string dns_used = "";
                string proxy_used = "";

                string ip_address = loaded_profile.IPAddress;
                string subnet_mask = loaded_profile.SubnetMask;
                string default_gateway = loaded_profile.DefaultGateway;
                string primary_dns = loaded_profile.PrimaryDNS;
                string secondary_dns = loaded_profile.SecondaryDNS;
                string proxy_address = loaded_profile.ProxyAddress;

                // An empty IP address in the profile means DHCP. Otherwise the address, mask and
                // gateway go to netsh as three separate arguments, each stripped by netshToken.
                if (ip_address != "")
                {
                    callNetsh("interface ip set address \"" + netshQuoted(comboBoxAdapter.SelectedValue.ToString()) + "\" static " + netshToken(ip_address) + " " + netshToken(subnet_mask) + " " + netshToken(default_gateway));
                    ip_address_used = ip_address;
                }
                else
                {
                    callNetsh("interface ip set address \"" + netshQuoted(comboBoxAdapter.SelectedValue.ToString()) + "\" dhcp");
                    ip_address_used = "DHCP";
                }

                // "set dns" replaces the adapter's DNS list with the primary server. When the
                // primary is empty, the current DNS settings are left as they are.
                if (primary_dns != "")
                {
                    callNetsh("interface ip set dns \"" + netshQuoted(comboBoxAdapter.SelectedValue.ToString()) + "\" static " + netshToken(primary_dns));
                    dns_used = primary_dns;
                }

                if (secondary_dns != "")
                {
                    // "add dns ... INDEX=2" puts the secondary in second place. With no primary,
                    // the status reports the secondary as the DNS.
                    callNetsh("interface ip add dns \"" + netshQuoted(comboBoxAdapter.SelectedValue.ToString()) + "\" static " + netshToken(secondary_dns) + " INDEX=2");
                    if (dns_used == "")
                    {
                        dns_used = secondary_dns;
                    }
                }

                // Proxy
                if (proxy_address != "")
                {
                    // An empty proxy address turns the proxy off, so applying a profile always
                    // sets the proxy one way or the other.
                    enableProxy(proxy_address);
                    proxy_used = proxy_address;
                }
                else
                {
                    disableProxy();
                    proxy_used = "disabled";
                }

                // Example: a profile with no IP address, no DNS and no proxy reports "DHCP", an
                // empty DNS and "disabled".
                labelStatus.Text = "We had set the Ip Address to " + ip_address_used + ", the DNS to " + dns_used + " and proxy to " + proxy_used;

                BindUI();
            }
        }

        /// <summary>
        /// Maps a display name back to its file by turning spaces into underscores, so "Home
        /// Office" reads profiles\Home_Office.json. A missing file makes the StreamReader
        /// constructor throw FileNotFoundException, which is not caught here.
        /// </summary>
        private Profile loadProfile(String p_profilename)
        {
            // Let's set up where those files should be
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

            return loaded_profile;
        }

        // Keeps a name inside the quotes it is placed in
        private static String netshQuoted(String value)
        {
            // A null value gives an empty string. Only double quotes are removed, so spaces in
            // adapter names survive inside the quotes.
            return value == null ? "" : value.Replace("\"", "");
        }

        // Keeps a value to a single netsh argument
        private static String netshToken(String value)
        {
            // Removes all whitespace and double quotes, so " a b " becomes "ab". A null field
            // gives an empty string.
            return value == null ? "" : Regex.Replace(value, "[\\s\"]", "");
        }

        // Calling Netsh
        public void callNetsh(String argv)
        {
            // Waits for netsh to finish, so commands run in order and the status follows them.
            // The exit code is not read.
            using (System.Diagnostics.Process process = new System.Diagnostics.Process())
            {
                process.StartInfo.FileName = "netsh.exe";
                process.StartInfo.Arguments = argv;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // UseShellExecute must be false for CreateNoWindow to take effect.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                process.WaitForExit();
            }
        }

        // Calling Netsh and getting Output
        public String callNetshOutput(String argv)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "netsh.exe";
            process.StartInfo.Arguments = argv;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            // Redirecting output requires UseShellExecute to be false, which is set above.
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();

            // ReadToEnd blocks until netsh closes its output, so the whole text is returned as one
            // string.
            string line = process.StandardOutput.ReadToEnd();

            return line;
        }

        /// <summary>
        /// Only a ProxyEnable value of exactly 1 counts as enabled. A missing value counts as 0.
        /// </summary>
        private bool isProxyEnabled()
        {
            // This key holds the current user's WinINet proxy settings. enableProxy and
            // disableProxy write the same path.
            RegistryKey RegKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
            int IsProxyEnableValue = (int)RegKey.GetValue("ProxyEnable", 0);
            RegKey.Close();

            if (IsProxyEnableValue == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// The registry is written before the two InternetSetOption calls, so the reload picks up
        /// the new ProxyServer value.
        /// </summary>
        private void enableProxy(String proxyAddr)
        {
            RegistryKey RegKey;
            RegKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
            RegKey.SetValue("ProxyEnable", 1);
            RegKey.SetValue("ProxyServer", proxyAddr);
            RegKey.Close();

            settingsReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            refreshReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Clears only ProxyEnable and leaves ProxyServer in place; a later enableProxy overwrites
        /// it with the profile's address.
        /// </summary>
        private void disableProxy()
        {
            RegistryKey RegKey;
            RegKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
            RegKey.SetValue("ProxyEnable", 0);
            RegKey.Close();

            settingsReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            refreshReturn = InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Returns null when settings.json does not exist, for example on first run, and
        /// RefreshList then leaves both selections empty.
        /// </summary>
        private Settings loadSettings()
        {
            // Let's set up where those files should be
            string base_dir;
            string settings_name = "settings";
            base_dir = AppDomain.CurrentDomain.BaseDirectory;

            String file = base_dir + settings_name + ".json";

            if (System.IO.File.Exists(file))
            {
                string contents;
                StreamReader sr = new StreamReader(file);
                contents = sr.ReadToEnd();

                sr.Close();

                // JSON
                JavaScriptSerializer json = new JavaScriptSerializer();
                Settings loaded_settings = json.Deserialize<Settings>(contents);

                return loaded_settings;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites settings.json on every close. SelectedItem is checked first because
        /// SelectedValue is null when nothing is selected.
        /// </summary>
        private void saveSettings()
        {
            Settings settings = new Settings();
            if (comboBoxAdapter.SelectedItem != null)
                settings.SelectedAdapter = comboBoxAdapter.SelectedValue.ToString();

            if (comboBoxProfiles.SelectedItem != null)
                settings.SelectedProfile = comboBoxProfiles.SelectedValue.ToString();

            // Let's set up where those files should be
            string base_dir;
            string settings_name = "settings";
            base_dir = AppDomain.CurrentDomain.BaseDirectory;

            String file = base_dir + settings_name + ".json";

            StreamWriter sw = new StreamWriter(file, false);
            JavaScriptSerializer json = new JavaScriptSerializer();
            sw.WriteLine(json.Serialize(settings));
            sw.Close();
        }

        /**
         * Events...
         */
        private void comboBoxAdapter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the list in LoadAdapters can raise this event with no selection, and that
            // case is skipped.
            if (comboBoxAdapter.SelectedItem != null)
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                // The adapter is looked up again by connection name, because the combo box holds
                // only names.
                NetworkInterface adapter = adapters.Where(i => i.Name == comboBoxAdapter.SelectedItem.ToString()).FirstOrDefault();

                // A disconnected or IPv4-only adapter may have fewer than two addresses, so show
                // those it has.
                UnicastIPAddressInformationCollection addresses = adapter.GetIPProperties().UnicastAddresses;
                if (addresses.Count < 2)
                {
                    labelStatus.Text = comboBoxAdapter.SelectedItem.ToString() + " IP Address = " + String.Join(" @ ", addresses.Select(a => a.Address.ToString()));
                    return;
                }

                // The second address is shown before the first: with addresses [A, B] the label
                // reads "Name IP Address = B @ A".
                IPAddress firstAddress = addresses[0].Address;
                IPAddress secondAddress = addresses[1].Address;

                labelStatus.Text = comboBoxAdapter.SelectedItem.ToString() + " IP Address = " + secondAddress.ToString() + " @ " + firstAddress.ToString();
            }
        }
    }
}

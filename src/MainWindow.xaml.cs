/*
 * Registers a Windows scheduled task for each API key entered in the window, and each task runs a
 * downloaded launcher every five minutes. On construction the window warns if it is not elevated.
 * It then reloads existing tasks whose names carry the shared prefix into text boxes: the first
 * goes into the designer box apiKey1 and the rest into boxes added by create_Box. Installing
 * downloads the launcher once, checks each non-empty key against a remote endpoint, and creates or
 * re-enables the key's task. The box then turns green or orange-red. Task names are the prefix
 * plus the key, so the key ties together the box, the scheduler entry and the launcher argument.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Principal;

namespace MOST_install
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Counts only boxes added by create_Box and is used to build their Name values, so the
        /// first added box is named apiKey1.
        /// </summary>
        public int boxCount = 0;

        public MainWindow()
        {
            InitializeComponent();

            CheckAdminPrivileges();
            LoadTasksFromScheduler();
        }

        private void LoadTasksFromScheduler()
        {
            using (TaskService ts = new TaskService())
            {
                // The prefix includes a trailing space, and the key is whatever follows it in the
                // task name.
                var tasks = ts.AllTasks.Where(t => t.Name.StartsWith("_MOST pohoda-shoptet ")).ToList();
                int idx = 0;
                foreach (Task task in tasks)
                {
                    string apiKey = task.Name.Replace("_MOST pohoda-shoptet ", "").Trim();
                    // With three matching tasks, the first fills apiKey1 and the other two each
                    // add a new box.
                    TextBox aktivniControl = (idx == 0 ? apiKey1 : create_Box());
                    aktivniControl.Text = apiKey;
                    // Only Ready tasks are locked and shown green, while disabled or running ones
                    // stay editable.
                    if (task.State == TaskState.Ready)
                    {
                        aktivniControl.Background = Brushes.LightGreen;
                        aktivniControl.IsEnabled = false;
                    }
                    idx++;
                }
            }
        }

        private void add_eshop_Click(object sender, RoutedEventArgs e)
        {
            create_Box();
        }

        private TextBox create_Box()
        {
            boxCount++;
            TextBox tb = new()
            {
                Name = "apiKey" + boxCount,
                Width = 400,
                Height = 30
            };
            // Inserting before the last child keeps whatever element is last in the apiKeys panel
            // at the end.
            apiKeys.Children.Insert(apiKeys.Children.Count - 1, tb);

            // The window and the autor element both shift by 30, matching the new box's height.
            mainWindow.Height += 30;
            autor.Margin = new Thickness(500, autor.Margin.Top + 30, 0, 0);
            return tb;
        }


        private void install_Click(object sender, RoutedEventArgs e)
        {
            // When not elevated, Cancel aborts the install and OK continues, which creates
            // per-user tasks.
            if (!IsRunAsAdmin() && MessageBox.Show("Aplikace není spuštěna jako administrátor. Takto nainstalovaný můstek bude mít omezenou funkčnost. Bude fungovat pouze pokud budete přihlášení na počítači / vzdálené ploše", "!! Upozornění !!", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
            {
                return;
            }

            try
            {
                // The launcher is fetched before any task is registered, and a download failure
                // jumps to the catch before any key is processed.
                Download_spoustec();
                int idx = 0;
                // Disabled boxes are included, and their keys resolve to existing tasks, which
                // Task_Create reports as success.
                foreach (TextBox tb in apiKeys.Children.OfType<TextBox>())
                {
                    string apikey = tb.Text.Trim();
                    if (apikey.Length > 0)
                    {
                        if (check_apiKey_validity(apikey))
                        {

                            // idx counts only keys that passed validation and becomes the start
                            // delay in minutes, so the third valid key first runs 2 minutes 5
                            // seconds from now.
                            bool is_ok_or_old = Task_Create(apikey, idx);
                            idx++;
                            if (is_ok_or_old)
                            {
                                tb.Background = Brushes.LightGreen;
                                tb.IsEnabled = false;
                            }
                            else
                            {
                                tb.Background = Brushes.OrangeRed;
                            }
                        }
                        else
                        {
                            tb.Background = Brushes.OrangeRed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Each failure overwrites the log in the current working directory with the full
                // exception text.
                File.WriteAllText(Environment.CurrentDirectory + "\\last_error.log", ex.ToString());
                MessageBox.Show("Můstek se nepodařilo nainstalovat: " + ex.Message, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool check_apiKey_validity(string apikey)
        {
            // Keys shorter than 20 characters are rejected locally without a request.
            if (apikey.Length < 20) return false;
            using (HttpClient c = new HttpClient())
            {
                // This blocks on the request, and a network error throws up to install_Click's
                // catch, which stops processing of the remaining keys.
                string rs = c.GetStringAsync("https://shoptetpohoda.dranoren.cz/api/check_APIkey_instalace?APIkey=" + apikey).Result;
                return rs == "ok";
            }
        }

        private void Download_spoustec()
        {
            string targetFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\dranoren.cz\\PohodaShoptet";
            Directory.CreateDirectory(targetFolderPath);

            string targetPath = targetFolderPath + "\\spoustec.exe";
            // An existing launcher file is kept and is never re-downloaded.
            if (!File.Exists(targetPath))
            {
                using (HttpClient c = new HttpClient())
                {
                    byte[] r = c.GetByteArrayAsync("https://shoptetpohoda.dranoren.cz/spoustec.exe").Result;
                    File.WriteAllBytes(targetPath, r);
                }
            }
        }

        private bool Task_Create(string apikey, int delayMinutes)
        {
            string taskName = "_MOST pohoda-shoptet " + apikey;
            bool isAdmin = IsRunAsAdmin();
            using (TaskService ts = new TaskService())
            {
                // An exact name match is searched across all scheduler folders.
                Task existingTask = ts.AllTasks.FirstOrDefault(t => t.Name == taskName);
                if (existingTask != null)
                {
                    // A disabled task is re-enabled through schtasks, and any other state counts
                    // as success without changes.
                    if (existingTask.State == TaskState.Disabled)
                    {
                        return Task_EnableDisable(taskName, "Enable");
                    }
                    return true;
                }

                try
                {
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = "autor: dranoren.cz";
                    td.RegistrationInfo.Author = "dranoren.cz";
                    td.Settings.MultipleInstances = TaskInstancesPolicy.Parallel;
                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.ExecutionTimeLimit = TimeSpan.FromHours(2);

                    // Elevated installs run as SYSTEM regardless of logon, while others use the
                    // current user's interactive token and run only while that user is logged in.
                    td.Principal.UserId = (isAdmin ? "SYSTEM" : Environment.UserName);
                    td.Principal.LogonType = (isAdmin ? TaskLogonType.ServiceAccount : TaskLogonType.InteractiveToken);
                    // A zero Duration makes the five-minute repetition continue indefinitely.
                    td.Triggers.Add(new TimeTrigger()
                    {
                        StartBoundary = DateTime.Now.AddMinutes(delayMinutes).AddSeconds(5),
                        Repetition =
                        {
                            Interval = TimeSpan.FromMinutes(5),
                            Duration = TimeSpan.Zero
                        }
                    });

                    string targetFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\dranoren.cz\\PohodaShoptet";
                    // The key is the launcher's only argument, and the working directory is the
                    // download folder.
                    td.Actions.Add(new ExecAction("spoustec.exe", apikey, targetFolderPath));

                    ts.RootFolder.RegisterTaskDefinition(taskName, td);
                    return true;
                }
                catch
                {
                    // A failure is reported per key and returns false, so only that box turns
                    // orange-red and the loop continues.
                    MessageBox.Show("Můstek se nepodařilo nainstalovat " + apikey, "Chyba", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
        }

        private static bool Task_EnableDisable(string taskName, string action)
        {
            // The action word is appended after a slash, so "Enable" becomes the /Enable switch.
            using (Process p = Process.Start(new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "schtasks.exe",
                ArgumentList = { "/Change", "/TN", taskName, "/" + action }
            }))
            {
                // The call waits for schtasks to finish, and exit code 0 is treated as success.
                p.WaitForExit();
                return p.ExitCode == 0;
            }
        }

        private void CheckAdminPrivileges()
        {
            if (!IsRunAsAdmin())
            {
                MessageBox.Show("Aplikace není spuštěna jako administrátor. Takto nainstalovaný můstek bude mít omezenou funkčnost. Bude fungovat pouze pokud budete přihlášení na počítači / vzdálené ploše",
                    "!! Upozornění !!", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static bool IsRunAsAdmin()
        {
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(wi);
            // Under UAC a non-elevated administrator token is not in the Administrator role, so
            // this returns false.
            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private void startKonfigurace_Click(object sender, RoutedEventArgs e)
        {
            string link = "https://dranoren.cz/app/most";
            // The first TextBox whose Name contains "api" supplies the key, even when empty, and
            // if no such box exists the general link is used.
            foreach (object ctrl in apiKeys.Children)
            {
                if (ctrl is TextBox tb && tb.Name.Contains("api"))
                {
                    string apikey = tb.Text.Trim();
                    link = "https://dranoren.cz/app/MOST_login_ShoptetNaPohodu?guid=ShoptetNaPohodu&APIkey=" + apikey;
                    break;
                }
            }
            // UseShellExecute makes the link open in the default browser.
            Process.Start(new ProcessStartInfo() { FileName = link, UseShellExecute = true });
        }

    }
}

/*
 * Main window: it checks the license state stored under the current user's registry, builds the
 * menu, tab strip and status bar, and opens capture sessions as tabs from files, ASCOM cameras or
 * INDI devices. Open sessions are kept in a hashtable keyed by session key. Each session gets a
 * toolbar whose height is summed in toolbarHeight, so OnResized can fit the tab control between
 * the menu, the toolbars and the status bar. License validation runs at load and after serial
 * entry; its licenseType is copied into licenseLevel, windowLimit and windowMode, which cap how
 * many sessions AddTab opens and set the session mode. A static INDI server and client pair is
 * started and stopped from the Actions menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using ASCOM.DriverAccess;
using INDI;
using INDI.Forms;
using System.Drawing;
using System.Net;
using CameraCapture;

namespace RALVILOR
{
    public class MainForm : Form
    {
        /// <summary>
        /// Small dialog that takes a serial, stores it with this machine's id in the registry and
        /// reports the resulting license level.
        /// </summary>
        private class SerialForm : Form
        {
            Button okButton = new Button();
            TextBox serialBox = new TextBox();

            public SerialForm()
            {
                BuildLayout();
            }

            internal void BuildLayout()
            {
                // Stacks label, box and button with 3 pixels between rows; the final top
                // (5+21+26+26 = 78) becomes the client height.
                int top = 5;

                Label label = new Label();
                label.Text = "Enter your serial:";
                label.Location = new System.Drawing.Point(5, top);
                label.Size = new System.Drawing.Size(190, 18);
                this.Controls.Add(label);
                top = top + 18 + 3;
                serialBox.Location = new System.Drawing.Point(5, top);
                serialBox.Size = new System.Drawing.Size(190, 23);
                this.Controls.Add(serialBox);
                top = top + 23 + 3;
                okButton.Location = new System.Drawing.Point(5, top);
                okButton.Size = new System.Drawing.Size(90, 23);
                okButton.Text = "OK";
                okButton.Click += new System.EventHandler(OnOkClick);
                this.Controls.Add(okButton);
                top = top + 23 + 3;

                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
                ClientSize = new System.Drawing.Size(200, top);
            }

            /// <summary>
            /// Creates the product key if absent, writes the serial as value 2 and the machine id
            /// as value 1, then runs ValidateLicense, which reads those same values back. It
            /// reports the result by licenseType: 0 is demo, 1 lite, 2 full.
            /// </summary>
            internal void OnOkClick(object sender, EventArgs e)
            {
                if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true).OpenSubKey(MainForm.ProductName, true) == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true).CreateSubKey(MainForm.ProductName);
                }
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true).OpenSubKey(MainForm.ProductName, true).SetValue("2", serialBox.Text);
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true).OpenSubKey(MainForm.ProductName, true).SetValue("1", SerialForm.GetMachineId());
                MainForm.ValidateLicense();

                switch (MainForm.licenseType)
                {
                    case 0:
                        System.Windows.Forms.MessageBox.Show("Invalid serial code (Demo version)", "DEMO");
                        break;
                    case 1:
                        System.Windows.Forms.MessageBox.Show("Valid serial code (Lite version)", "LITE");
                        break;
                    case 2:
                        System.Windows.Forms.MessageBox.Show("Valid serial code (Full version)", "FULL");
                        break;
                }

                Close();
            }

            /// <summary>
            /// MD5 of the UTF-16 bytes, keeping only the first four bytes as eight uppercase hex
            /// digits; bytes 0A FF 3C 01 give 0AFF3C01.
            /// </summary>
            internal static string ComputeShortHash(string text)
            {
                MD5 md5 = MD5.Create();
                byte[] input = Encoding.Unicode.GetBytes(text);
                byte[] hash = md5.ComputeHash(input);
                StringBuilder builder = new StringBuilder();
                for (int index = 0; index < 4; index++)
                {
                    builder.Append(hash[index].ToString("X2"));
                }
                return builder.ToString();
            }

            /// <summary>
            /// Joins the ID of the first processor that WMI lists with the volume serial of drive
            /// C.
            /// </summary>
            internal static string GetMachineId()
            {
                string processorId = string.Empty;
                System.Management.ManagementClass processors = new System.Management.ManagementClass("win32_processor");
                foreach (System.Management.ManagementObject processor in processors.GetInstances())
                {
                    processorId = processor.Properties["processorID"].Value.ToString();
                    break;
                }
                string drive = "C";
                System.Management.ManagementObject disk = new System.Management.ManagementObject("win32_logicaldisk.deviceid=\"" + drive + ":\"");
                disk.Get();
                string volumeSerial = disk["VolumeSerialNumber"].ToString();
                return processorId + volumeSerial;

            }
        }

        /// <summary>
        /// Set in OnLoad once the layout exists.
        /// </summary>
        public static MainForm This;
        /// <summary>
        /// Reference value from which ValidateLicense subtracts the hashed serial prefix.
        /// </summary>
        internal static readonly long serialSeed =3749864954L;
        /// <summary>
        /// 0 demo, 1 lite, 2 full, as assigned in ValidateLicense.
        /// </summary>
        internal static int licenseType = 0;

        internal new static string ProductName = Assembly.GetExecutingAssembly().GetName().Name;

        private StatusBar statusBar = new StatusBar();
        private TabControl tabs = new TabControl();
        private int toolbarHeight;
        private Label statusLabel = new Label();
        internal static int licenseLevel;
        internal static int windowLimit;
        internal static int windowMode;
        internal static string Title;
        private string cameraId;
        private string dataPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/RALVILOR/";
        private Hashtable sessions = new Hashtable();
        public string RecordPath = null;

        /// <summary>
        /// A fixed prefix plus the first five digits of a random number; it names the driver when
        /// the server starts.
        /// </summary>
        public static string SessionID = "RALVILOR" + new Random().Next().ToString().Substring(0, 5);
        /// <summary>
        /// Edited live from the Actions menu box; a new address is used only when the server is
        /// next started.
        /// </summary>
        internal static string ServerAddress = "0.0.0.0:7624";

        public static INDIServer Server = new INDIServer(ServerAddress);
        public static INDIClient Driver = new INDIClient();

        /// <summary>
        /// The splash runs its own modal loop on a separate thread, so it stays responsive while
        /// OnLoad does its work; OnShownStartSplash closes it.
        /// </summary>
        public MainForm()
        {
            try
            {
                Load += this.OnLoad;
                Shown += this.OnShownStartSplash;
                FormClosing += this.OnFormClosing;

                Thread splashThread = new Thread(delegate ()
                {
                    new SplashForm().ShowDialog();
                });

                splashThread.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Order matters: the title is built before BuildLayout uses it, and the license is checked
        /// before BuildLayout copies licenseType into licenseLevel and windowMode. windowLimit is
        /// copied afterwards.
        /// </summary>
        internal void OnLoad(object sender, EventArgs e)
        {
            Title = Assembly.GetExecutingAssembly().GetName().Name;
            Title = Title + " Version " + Assembly.GetExecutingAssembly().GetName().Version;
            Title = Title + " ";
            ValidateLicense();
            PluginsPack.Util.InitCompiler(dataPath + "/plugins/");
            Size = new System.Drawing.Size(800, 600);
            BuildLayout();
            windowLimit = licenseType;
            MainForm.This = this;
            Driver.Connect("", 0);
        }

        internal void OnShownStartSplash(object sender, EventArgs e)
        {
            SplashForm.CloseForm(true);
        }

        /// <summary>
        /// Clears the session table and shuts down the INDI client and server. Environment.Exit
        /// then ends the process, including any threads still running.
        /// </summary>
        internal void OnFormClosing(object sender, EventArgs e)
        {
            LogStatus("Exiting...");
            sessions.Clear();
            Driver.Disconnect();
            Driver.Dispose();
            StopServer();
            Environment.Exit(0);
            
        }

        /// <summary>
        /// Prepends the newest message, so the label reads newest first; Invoke is synchronous.
        /// Before the handle exists, the message is dropped, and so is its console line, which sits
        /// inside the delegate.
        /// </summary>
        internal void LogStatus(string message)
        {
            MethodInvoker update = null;
            update = delegate ()
            {
                statusLabel.Text = (message + (Environment.NewLine + statusLabel.Text));
                Console.WriteLine(message);
            };
            if (IsHandleCreated)
            {
                Invoke(update);
            }
        }

        internal void BuildLayout()
        {
            try
            {
                ToolTip toolTip = new ToolTip();
                toolTip.AutoPopDelay = 5000;
                toolTip.InitialDelay = 1000;
                toolTip.ReshowDelay = 500;
                toolTip.ShowAlways = true;

                MenuStrip menu = new MenuStrip();
                menu.Parent = this;
                menu.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
                ToolStripMenuItem item = new ToolStripMenuItem("File");
                item.DropDownItems.Add("Open Files", IconResources.bk(), OnOpenFilesClick);
                // ASCOM drivers are Windows COM components, so the item is offered only off Unix.
                if (!Program.IsUnixPlatform)
                {
                    item.DropDownItems.Add("Connect ASCOM Camera", IconResources.L(), OnConnectAscomClick);
                }
                licenseLevel = licenseType;
                item.DropDownItems.Add("Connect INDI Camera", IconResources.Cz(), OnConnectIndiClick);
                item.DropDownItems.Add("Exit", IconResources.aI(), delegate (object sender, EventArgs e)
                {
                    Environment.Exit(0);
                });
                menu.Items.Add(item);
                item = new ToolStripMenuItem("Actions");
                item.DropDownItems.Add("Start Server", IconResources.CZ(), OnServerToggleClick);
                // The address box is hosted inside the menu; each edit goes straight to
                // ServerAddress through OnAddressChanged.
                TextBox addressBox = new TextBox();
                addressBox.Text = ServerAddress;
                addressBox.TextChanged += OnAddressChanged;
                item.DropDownItems.Add(new ToolStripControlHost(addressBox));
                menu.Items.Add(item);
                item = new ToolStripMenuItem("?");
                item.DropDownItems.Add("Enter Serial", null, delegate (object sender, EventArgs e)
                {
                    new SerialForm().ShowDialog();
                });
                item.DropDownItems.Add("About", null, delegate (object sender, EventArgs e)
                {
                    new HelpForm().ShowDialog();
                });
                item.DropDownItems.Add("Get help online...", IconResources.BN(), delegate (object sender, EventArgs e)
                {
                    System.Diagnostics.Process.Start("https://www.vendor.example/faq");
                });
                menu.Items.Add(item);
                menu.Dock = DockStyle.Top;
                MainMenuStrip = menu;
                windowMode = licenseLevel;
                tabs.BackColor = Color.LightGray;
                tabs.Location = new Point(5, 0);
                this.Controls.Add(tabs);
                Shown += this.OnFirstShown;
                Icon = IconResources.Br();
                Text = Title;
                statusLabel.Size = new Size(200, 18);
                statusLabel.Text = "Application started.";
                statusBar.Controls.Add(statusLabel);
                statusBar.SizingGrip = false;
                this.Controls.Add(statusBar);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Setting ClientSize raises Resize, and through it OnResized, for the first real layout;
        /// Shown is unhooked around this and then rehooked.
        /// </summary>
        internal void OnFirstShown(object sender, EventArgs e)
        {
            Shown -= this.OnFirstShown;
            Resize += OnResized;
            ClientSize = new Size(1024, 768);
            Shown += this.OnFirstShown;
        }

        /// <summary>
        /// The tab control fills the space below the menu and toolbars, above the status bar. With
        /// a 1024x768 client, a 24-pixel menu, toolbars totalling 60 and a 22-pixel status bar, the
        /// tabs get height 768-60-24-22 = 662 at y = 84.
        /// </summary>
        internal void OnResized(object sender, EventArgs e)
        {
            Resize -= this.OnResized;
            MethodInvoker layout = delegate ()
            {
                tabs.Size = new Size(ClientSize.Width, (ClientSize.Height - toolbarHeight - MainMenuStrip.Height - statusBar.Height));
                tabs.Location = new Point(0, (toolbarHeight + MainMenuStrip.Height));
            };
            if (IsHandleCreated)
            {
                Invoke(layout);
            }

            Resize += OnResized;
        }
        /// <summary>
        /// Opens the ASCOM chooser on the UI thread. A cancelled choice returns empty and is mapped
        /// to a single space, which raises NotConnectedException and shows it as an error box. A
        /// tab is added only if the camera reports itself connected after Connected is set.
        /// </summary>
        private void OnConnectAscomClick(object sender, EventArgs e)
        {
            ((ToolStripMenuItem)sender).Click -= this.OnConnectAscomClick;
            try
            {
                cameraId = "";
                MethodInvoker choose = delegate ()
                {
                    cameraId = Camera.Choose("");
                    if (cameraId == "")
                    {
                        cameraId = " ";
                    }
                    while (cameraId == "")
                    {
                    }
                };

                if (IsHandleCreated)
                {
                    Invoke(choose);
                }
                if (cameraId == " ")
                {
                    throw new ASCOM.NotConnectedException();
                }

                Camera camera = new Camera(cameraId);
                camera.Connected = true;
                if (camera.Connected)
                {
                    AddTab(camera);
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "ERROR");
            }
            ((ToolStripMenuItem)sender).Click += this.OnConnectAscomClick;
        }

        /// <summary>
        /// Every failure path lands in the outer catch: a missing key, a missing value, whose
        /// ToString throws, a mismatched reply, a parse error or an out-of-range distance. The
        /// catch deletes the product key, marks the splash as demo and waits ten seconds.
        /// </summary>
        internal static void ValidateLicense()
        {
            try
            {
                if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey(ProductName) == null)
                {
                    throw new Exception();
                }
                Object serial = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey(ProductName).GetValue("2").ToString();
                Object machineId = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey(ProductName).GetValue("1").ToString();
                if (serial == null | machineId == null)
                {
                    throw new Exception();
                }

                string response = machineId.ToString();
                // If the web request fails, response keeps the machine id, so the check below
                // passes; a reply that arrives must equal the machine id exactly.
                try
                {
                    WebRequest request = WebRequest.Create("https://www.vendor.example/validate/timestamp.sh?prod=" + ProductName + "&uid=" + machineId.ToString() + "&pid=" + serial.ToString());
                    response = new StreamReader(request.GetResponse().GetResponseStream()).ReadToEnd();
                }
                catch { }
                if (response != machineId.ToString())
                {
                    throw new Exception();
                }
                
                string serialText = serial.ToString();
                // The first eight hex digits of the serial's MD5 are read as a number and
                // subtracted from serialSeed. A distance from 1 to 4095 means full, from 4096 to
                // 65535 lite, and anything else demo; a prefix equal to serialSeed minus 100 gives
                // distance 100, so full.
                long distance = serialSeed - long.Parse(ComputeMd5Hex(serialText).Substring(0, 8), NumberStyles.AllowHexSpecifier);
                if (distance >= 4096 && distance < 65536)
                {
                    licenseType = 1;
                    SplashForm.AppendMessage(" - Lite version");
                    Console.WriteLine("Lite version");
                }
                else if (distance>0 && distance < 4096)
                {
                    licenseType = 2;
                    SplashForm.AppendMessage(" - Full version");
                    Console.WriteLine("Full version");
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                if (Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey(ProductName) != null)
                {
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true).DeleteSubKey(ProductName);
                }
                SplashForm.AppendMessage(" - Demo version");
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Full 32-digit uppercase MD5 hex of the UTF-16 bytes; eight digits always fit in a long.
        /// </summary>
        internal static string ComputeMd5Hex(string text)
        {
            MD5 md5 = MD5.Create();
            byte[] input = Encoding.Unicode.GetBytes(text);
            byte[] hash = md5.ComputeHash(input);
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < hash.Length; index++)
            {
                builder.Append(hash[index].ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds a new server on the current ServerAddress each time, attaches the driver under
        /// SessionID and starts it; errors are only logged.
        /// </summary>
        internal static void StartServer()
        {
            try
            {
                if (!IsServerRunning())
                {
                    Server = new INDIServer(ServerAddress);
                    Driver.Name = SessionID;
                    Server.AddDriver(Driver);
                    Server.Start();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        internal static void StopServer()
        {
            try
            {
                if (IsServerRunning())
                {
                    Server.RemoveDriver(Driver);
                    Server.Stop();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Counts as running if either the client is connected or the server is active; any
        /// exception counts as not running.
        /// </summary>
        internal static bool IsServerRunning()
        {
            try
            {
                return (Driver.Connected | Server.Active);
            }
            catch
            {
                return false;
            }
        }

        internal void OnAddressChanged(object sender, EventArgs e)
        {
            ((TextBox)sender).TextChanged -= this.OnAddressChanged;
            ServerAddress = ((TextBox)sender).Text;
            ((TextBox)sender).TextChanged += this.OnAddressChanged;
        }

        /// <summary>
        /// The item text names the action the next click will take.
        /// </summary>
        internal void OnServerToggleClick(object sender, EventArgs e)
        {
            ((ToolStripMenuItem)sender).Click -= this.OnServerToggleClick;
            try
            {
                if (!MainForm.IsServerRunning())
                {
                    MainForm.StartServer();
                    ((ToolStripMenuItem)sender).Text = "Stop server";
                }
                else
                {
                    MainForm.StopServer();
                    ((ToolStripMenuItem)sender).Text = "Start server";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            ((ToolStripMenuItem)sender).Click += this.OnServerToggleClick;
        }

        /// <summary>
        /// Each SER file gets its own tab, while all other selected files share one tab as a
        /// collection. Picking a.ser, b.ser, c.fit and d.png asks for three tabs: a, b, and c with
        /// d. AddTab's session limits still apply to each.
        /// </summary>
        internal void OnOpenFilesClick(object sender, EventArgs e)
        {
            ((ToolStripMenuItem)sender).Click -= this.OnOpenFilesClick;

            try
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Multiselect = true;
                dialog.Filter = "FIT files|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz" + "|LuCam Recorder SER files|*.ser" + "|Pictures|*.tif;*.tiff;*.jpeg;*.jpg;*.png" + "|Any compatible file|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz;*.tif;*.tiff;*.jpeg;*.jpg;*.png";

                if (Program.ShowDialogOnSta(dialog) == DialogResult.OK)
                {
                    Collection<string> images = new Collection<string>();
                    string[] fileNames = dialog.FileNames;
                    foreach (string fileName in fileNames)
                    {
                        if (System.IO.Path.GetExtension(fileName).ToUpper().StartsWith(".SER"))
                        {
                            AddTab(fileName);
                        }
                        else
                        {
                            images.Add(fileName);
                        }
                    }
                    if (images.Count > 0)
                    {
                        AddTab(images);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
            }
            ((ToolStripMenuItem)sender).Click += this.OnOpenFilesClick;
        }

        private double percent
        {
            get { return PluginsPack.Util.Percent; }
            set
            {
                PluginsPack.Util.Percent = 0;
            }
        }

        /// <summary>
        /// Tracing the limits: with licenseLevel 0 only the first session opens; at level 1,
        /// windowLimit 1 stops at two; at level 2 there is no cap. A refused session returns
        /// silently. Hashtable.Add throws if the session key is already present. Both the toolbar's
        /// disconnect and the preview's close request go to OnPanelClosed with the toolbar as
        /// sender.
        /// </summary>
        internal void AddTab(object device, string deviceName = "")
        {
            if (MainForm.licenseLevel < 1 && sessions.Count > 0)
            {
                return;
            }
            else if (MainForm.windowLimit < 2 && sessions.Count > 1)
            {
                return;
            }

            CaptureSource capture = new CaptureSource(device, MainForm.windowMode, deviceName);
            tabs.Controls.Add(capture.preview);
            sessions.Add(capture.sessionKey, capture);
            CaptureToolBar toolbar = new CaptureToolBar(capture, MainForm.windowMode);
            toolbar.DisconnectRequested += OnPanelClosed;
            capture.preview.CloseRequested += delegate (object sender, EventArgs e)
            {
                OnPanelClosed(toolbar, e);
            };
            Controls.Add(toolbar);
            toolbarHeight += toolbar.Height;

            OnResized(null, null);
        }

        /// <summary>
        /// A key that isn't in the table yields null, and the member access that follows throws;
        /// OnPanelClosed catches and logs it.
        /// </summary>
        internal void RemoveTab(int sessionKey)
        {
            CaptureSource capture = (CaptureSource)sessions[sessionKey];
            // The focus leaves the page first: Mono's TabControl throws when the page it removes
            // holds the focus.
            tabs.Focus();
            tabs.Controls.Remove(capture.preview);
            sessions.Remove(capture.sessionKey);
            capture.Dispose();
        }

        /// <summary>
        /// Undoes AddTab: it subtracts the toolbar height, removes the session by the toolbar's id,
        /// removes and disposes the toolbar, then lays out again. Errors are only logged.
        /// </summary>
        internal void OnPanelClosed(object sender, EventArgs e)
        {
            try
            {
                toolbarHeight -= ((CaptureToolBar)sender).Height;
                RemoveTab(((CaptureToolBar)sender).SessionId);
                Controls.Remove((CaptureToolBar)sender);
                ((CaptureToolBar)sender).Dispose();

                OnResized(null, null);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Shows the INDI chooser on the UI thread; when it yields a client, a tab opens for that
        /// client with the selected device name.
        /// </summary>
        internal void OnConnectIndiClick(object sender, EventArgs e)
        {
            ((ToolStripMenuItem)sender).Click -= this.OnConnectIndiClick;
            try
            {
                MethodInvoker choose = delegate ()
                {
                    INDIChooser chooser = new INDIChooser();
                    chooser.ShowDialog();
                    if (chooser.client != null)
                    {
                        MethodInvoker connect = delegate ()
                        {
                            AddTab(chooser.client, chooser.deviceSelected);
                        };
                        if (chooser.client != null && IsHandleCreated)
                        {
                            Invoke(connect);
                        }
                    }
                };
                if (IsHandleCreated)
                {
                    Invoke(choose);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            ((ToolStripMenuItem)sender).Click += this.OnConnectIndiClick;
        }

        private delegate void CameraCallback(int index, Camera camera);
    }
}

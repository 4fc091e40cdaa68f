using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ASCOM.DriverAccess;
using AstroFiles;
using CameraCapture;
using RALVILOR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class StartTests
	{
		[Fact]
		public void MainWindowBuildsItsMenus()
		{
			MainForm form = NewMainForm();
			string[] menus = form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Select(item => item.Text).ToArray();
			Assert.Equal(new[] { "File", "Actions", "?" }, menus);
			string[] files = ((ToolStripMenuItem)form.MainMenuStrip.Items[0]).DropDownItems.Cast<ToolStripItem>().Select(item => item.Text).ToArray();
			// The ASCOM item is for Windows only.
			Assert.Equal(new[] { "Open Files", "Connect INDI Camera", "Exit" }, files);
			Assert.StartsWith("RALVILOR Version ", MainForm.Title);
			Assert.Equal(0, MainForm.licenseType);
			Assert.False(MainForm.IsServerRunning());
		}

		[Fact]
		public void AboutShowsTheVersion()
		{
			HelpForm help = new HelpForm();
			Assert.Equal("RALVILOR Version " + typeof(MainForm).Assembly.GetName().Version, help.VersionLabel.Text);
		}

		[Fact]
		public void AnyTypedSerialLeavesTheDemo()
		{
			Type serialForm = typeof(MainForm).GetNestedType("SerialForm", BindingFlags.NonPublic);
			Form form = (Form)Activator.CreateInstance(serialForm);
			form.Controls.OfType<TextBox>().Single().Text = "1234-5678-ABCD";
			string shown = BoxShownBy(() => serialForm.GetMethod("OnOkClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty }), "DEMO", "LITE", "FULL");
			Assert.Equal("DEMO", shown);
			Assert.Equal(0, MainForm.licenseType);
			// The demo path removes what was stored.
			Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software").OpenSubKey(MainForm.ProductName));
		}

		[Fact]
		public void AscomSourceReadsFramesOfTheCameraSize()
		{
			CompilePlugins();
			Camera camera = new Camera(Camera.Choose(""));
			camera.Connected = true;
			CaptureSource source = new CaptureSource((object)camera, 0);
			try
			{
				Assert.Equal(CameraStates.Ascom, source.sourceKind);
				Assert.True(Wait(() => source.FrameIndex() > 1));
				string path = Path.Combine(Path.GetTempPath(), "ascom_frame.fits");
				source.SaveCurrentFrame(path);
				using (FitFile file = new FitFile(path))
				{
					file.ReadHeader();
					Assert.Equal(camera.CameraXSize, file.Header.Width);
					Assert.Equal(camera.CameraYSize, file.Header.Height);
					Assert.Equal(camera.CameraXSize * camera.CameraYSize * 3, file.ReadIntRGBArray(3).Length);
				}
			}
			finally
			{
				source.Dispose();
			}
			Assert.False(camera.Connected);
		}

		/// <summary>
		/// A main window, loaded while its splash is up, as at start; the splash is then closed.
		/// </summary>
		internal static MainForm NewMainForm()
		{
			// As Program.Run does first: the shipped plug-ins go to the folder that OnLoad compiles.
			Program.CopyDirectory(ShippedPlugins, Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/RALVILOR/plugins/", true);
			SplashForm previous = SplashForm.Current;
			MainForm form = new MainForm();
			Assert.True(Wait(() => SplashForm.Current != previous && SplashForm.Current.IsHandleCreated));
			form.OnLoad(null, null);
			SplashForm.CloseForm(true);
			Assert.True(Wait(() => !SplashForm.Current.IsHandleCreated));
			return form;
		}

		/// <summary>
		/// Runs an action that tells its result in a message box, and closes the box once it is
		/// open; returns its title.
		/// </summary>
		internal static string BoxShownBy(Action action, params string[] titles)
		{
			string shown = null;
			Thread closer = new Thread(() =>
			{
				for (int wait = 0; wait < 300 && shown == null; wait++)
				{
					Thread.Sleep(100);
					Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => titles.Contains(f.Text));
					if (box != null)
					{
						shown = box.Text;
						box.Invoke((MethodInvoker)box.Close);
					}
				}
			});
			closer.Start();
			action();
			closer.Join();
			return shown;
		}

		/// <summary>
		/// The plugins folder that the build copies beside the program.
		/// </summary>
		private static readonly string ShippedPlugins = Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location), "plugins");

		private static bool compiled;

		/// <summary>
		/// Compiles the shipped plug-ins, as the program does at start before any source opens.
		/// </summary>
		internal static void CompilePlugins(bool again = false)
		{
			if (!compiled || again)
			{
				PluginsPack.Util.InitCompiler(ShippedPlugins + "/");
				compiled = true;
			}
		}

		internal static bool Wait(Func<bool> condition, int seconds = 20)
		{
			for (int wait = 0; wait < seconds * 10; wait++)
			{
				if (condition())
				{
					return true;
				}
				// Draws the frames that the readers hand to a preview on this thread.
				Application.DoEvents();
				Thread.Sleep(100);
			}
			return false;
		}
	}
}

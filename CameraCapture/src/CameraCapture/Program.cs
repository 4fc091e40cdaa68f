/*
 * Starts the application: copies bundled plugins into the user's personal folder, hooks both
 * global exception events to a message box and console log, then runs the main form. Helpers copy
 * directory trees and show file dialogs on a separate STA thread, blocking the caller until the
 * dialog closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CameraCapture
{
	internal class Program
	{
		[STAThread]
		private static void Main()
		{
			Run();
		}

		/// <summary>
		/// Plugins are installed before the exception handlers are hooked, so a failure there is
		/// caught only inside InstallPlugins.
		/// </summary>
		public static void Run()
		{
			InstallPlugins();
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
			Application.ThreadException += OnThreadException;
			if (!System.Diagnostics.Debugger.IsAttached)
			{
				Application.Run(new global::RALVILOR.MainForm());
			}
		}

		public static bool IsUnixPlatform
		{
			get
			{
				PlatformID platform = Environment.OSVersion.Platform;
				return platform == PlatformID.Unix || platform == PlatformID.MacOSX || (int)platform == 128;
			}
		}

		private static void InstallPlugins()
		{
			try
			{
				// The relative "plugins" folder is resolved against the current directory and
				// copied with overwrite on, so each start replaces installed plugin files.
				string target = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/RALVILOR/plugins/";
				CopyDirectory("plugins", target, true);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		/// <summary>
		/// Shows the message to the user and writes the message and stack trace to the console.
		/// </summary>
		internal static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Exception ex = (Exception)e.ExceptionObject;
			MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK);
			Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
		}

		internal static void OnThreadException(object sender, ThreadExceptionEventArgs e)
		{
			MessageBox.Show(e.Exception.Message, "Error", MessageBoxButtons.OK);
			Console.WriteLine(e.Exception.Message + Environment.NewLine + e.Exception.StackTrace);
		}

		/// <summary>
		/// A missing directory counts as empty.
		/// </summary>
		public static bool IsDirectoryEmpty(string path)
		{
			if (!Directory.Exists(path))
			{
				return true;
			}
			return !Directory.EnumerateFileSystemEntries(path).Any();
		}

		/// <summary>
		/// Mirrors the whole tree under sourcePath into targetPath, creating the folders first so
		/// each file copy has its directory. With overwrite false, files already at the target are
		/// kept. The first exception stops the copy and is only logged.
		/// </summary>
		internal static void CopyDirectory(string sourcePath, string targetPath, bool overwrite = false)
		{
			try
			{
				if (!Directory.Exists(targetPath))
				{
					Directory.CreateDirectory(targetPath);
				}
				foreach (string directory in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
				{
					// Target paths put targetPath in place of the leading sourcePath only.
					if (!Directory.Exists(targetPath + directory.Substring(sourcePath.Length)))
					{
						Directory.CreateDirectory(targetPath + directory.Substring(sourcePath.Length));
					}
				}
				foreach (string file in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
				{
					// File.Copy itself always overwrites, so the overwrite flag is checked here.
					if (!File.Exists(targetPath + file.Substring(sourcePath.Length)) || overwrite)
					{
						File.Copy(file, targetPath + file.Substring(sourcePath.Length), true);
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
			}
		}

		/// <summary>
		/// File dialogs need an STA thread, so the dialog runs on a new one through DialogRunner.
		/// Join blocks the caller until it closes, and then the result is read back.
		/// </summary>
		public static DialogResult ShowDialogOnSta(FileDialog dialog)
		{
			DialogRunner runner = new DialogRunner { Dialog = dialog };
			Thread thread = new Thread(runner.Show);
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			return runner.Result;
		}
	}
}

using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using AstroFiles;
using CameraCapture;

namespace Tests
{
	/// <summary>
	/// Frames the tests make: interleaved RGB samples with a star on a dark sky, written by the
	/// program's own FitFile.
	/// </summary>
	internal static class Frames
	{
		public static string Folder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "ralvilor-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static ushort[] Star(int width, int height, int starX, int starY, ushort sky = 1000, ushort peak = 60000)
		{
			ushort[] frame = new ushort[width * height * 3];
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					ushort value = Math.Abs(x - starX) <= 3 && Math.Abs(y - starY) <= 3 ? peak : sky;
					for (int c = 0; c < 3; c++)
					{
						frame[(x + y * width) * 3 + c] = value;
					}
				}
			}
			return frame;
		}

		public static string WriteFits(string path, ushort[] frame, int width, int height, double exposure = 1.0)
		{
			using (FitFile file = new FitFile(path))
			{
				file.WriteHeader(new Header { Width = width, Height = height, BitsPerPixel = 16, BytesPerPixel = 2, FrameCount = 3, ExpTime = exposure, BinX = 1, BinY = 1 });
				file.WriteFrame(frame);
			}
			return path;
		}

		public static Collection<string> StarFiles(string folder, int count, int width = 64, int height = 48)
		{
			Collection<string> files = new Collection<string>();
			for (int i = 0; i < count; i++)
			{
				files.Add(WriteFits(Path.Combine(folder, "star" + i + ".fits"), Star(width, height, 20 + i * 3, 20 + i), width, height, 2.5));
			}
			return files;
		}

		/// <summary>
		/// Builds a source as MainForm.AddTab does, with its tab on a shown window, and waits until
		/// it has shown its first frame. handleCreated runs when the tab gets its handle.
		/// </summary>
		public static CaptureSource Opened(object device, Action<CaptureSource> handleCreated = null)
		{
			StartTests.CompilePlugins();
			CaptureSource source = new CaptureSource(device, 0);
			// As in the program, the reader may read its first frame before the tab is on a window.
			StartTests.Wait(() => source.FrameIndex() > 0 || !source.Running());
			Form window = new Form();
			TabControl tabs = new TabControl();
			window.Controls.Add(tabs);
			tabs.Controls.Add(source.preview);
			if (handleCreated != null)
			{
				source.preview.HandleCreated += (sender, e) => handleCreated(source);
			}
			window.Show();
			source.preview.Disposed += (sender, e) => window.Dispose();
			// Showing the first frame stops the source, which rewinds it.
			Replayed(source);
			return source;
		}

		/// <summary>
		/// Opens a source and plays it until it has read all its frames.
		/// </summary>
		public static CaptureSource Open(object device)
		{
			CaptureSource source = Opened(device);
			source.Running(true);
			Replayed(source);
			return source;
		}

		public static void Replayed(CaptureSource source)
		{
			// The reader rewinds to frame 0 once the last frame is processed.
			if (!StartTests.Wait(() => !source.Running() && source.FrameIndex() == 0))
			{
				throw new TimeoutException("The source did not read all its frames");
			}
		}

		/// <summary>
		/// The frame the preview shows, as Save FIT file writes it.
		/// </summary>
		public static ushort[] Shown(CaptureSource source)
		{
			string path = Path.Combine(Folder(), "shown.fits");
			source.SaveCurrentFrame(path);
			using (FitFile file = ReadFits(path))
			{
				return file.ReadIntRGBArray(file.Header.FrameCount);
			}
		}

		public static FitFile ReadFits(string path)
		{
			FitFile file = new FitFile(path);
			file.ReadHeader();
			return file;
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}

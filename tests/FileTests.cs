/*
 * Tests for opening, playing, saving, dark-subtracting, debayering and aligning files through
 * CaptureSource. Each test writes its frames with Frames into a fresh temporary folder and opens
 * them with Frames.Opened or Frames.Open. Those helpers wait until the reader has rewound to frame
 * 0 before returning, so every later step sees a finished pass. Results are checked on the frame
 * as Save FIT file writes it, where a pixel at (x, y) starts at sample (x + y * width) * 3. The
 * source is disposed in finally, which also closes the window that Frames.Opened made for its tab.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AstroFiles;
using CameraCapture;
using RALVILOR;
using Xunit;

namespace Tests
{
	public class FileTests
	{
		[Fact]
		public void OpensFitsPicturesAndCompressedFits()
		{
			string folder = Frames.Folder();
			Collection<string> files = Frames.StarFiles(folder, 1);
			string png = Path.Combine(folder, "star.png");
			// The second file is a PNG of a star at (30, 20), giving a list of three files:
			// star0.fits, star.png and packed.fits.gz.
			Utils.ReadRGBBitmap(Frames.Star(64, 48, 30, 20), 64, 48).Save(png);
			files.Add(png);
			string packed = Path.Combine(folder, "packed.fits.gz");
			using (FileStream target = File.Create(packed))
			using (GZipStream gzip = new GZipStream(target, CompressionMode.Compress))
			{
				// The compressed file is a whole FITS file, with its star at (40, 30), written
				// first as plain.fit and then gzipped into packed.fits.gz.
				byte[] fits = File.ReadAllBytes(Frames.WriteFits(Path.Combine(folder, "plain.fit"), Frames.Star(64, 48, 40, 30), 64, 48));
				gzip.Write(fits, 0, fits.Length);
			}
			files.Add(packed);
			Thread drawnOn = null;
			// Under Mono the tab has its handle here, before the thread that made it is recorded.
			// The window's thread waits there while the reader, which has read the first frame,
			// draws it.
			CaptureSource source = Frames.Opened(files, opening =>
			{
				// The ?? keeps only the first thread that raises RunningChanged, so later frames
				// cannot overwrite it.
				opening.AddRunningChangedHandler((sender, e) => drawnOn = drawnOn ?? Thread.CurrentThread);
				// This waits at most 2000 ms and carries on either way; the assert below then
				// reports a draw that never came.
				SpinWait.SpinUntil(() => drawnOn != null, 2000);
			});
			try
			{
				// The draw, which raises the first frame's Running(false), runs on the window's thread.
				Assert.Same(Thread.CurrentThread, drawnOn);
				// The list opens on its first file, with its star at (20, 20).
				Assert.Equal("star0.fits - Frame 1/3", source.preview.Text);
				ushort[] shown = Frames.Shown(source);
				// star0 has its 7 by 7 square centred on (20, 20), so that pixel's first sample
				// must equal the brightest sample in the frame.
				Assert.Equal(shown.Max(), shown[(20 + 20 * 64) * 3]);
				// The preview's PictureBox is private, so its Image is reached by reflection and
				// kept to check later that it was released.
				Image first = ((PictureBox)typeof(CapturePreviewTab).GetField("preview", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(source.preview)).Image;
				source.Running(true);
				Frames.Replayed(source);
				// Each new frame releases the picture shown before it.
				Assert.Throws<ArgumentException>(() => first.Width);
				// The last frame read is the compressed one, with its star at (40, 30).
				shown = Frames.Shown(source);
				// In the compressed frame, (20, 20) lies more than 3 pixels from the star, so it
				// holds sky.
				Assert.True(shown[(40 + 30 * 64) * 3] > shown[(20 + 20 * 64) * 3]);
			}
			finally
			{
				source.Dispose();
			}
		}

		[Fact]
		public void PlaysASerVideo()
		{
			string path = Path.Combine(Frames.Folder(), "video.ser");
			using (SerFile ser = new SerFile(path))
			{
				ser.WriteHeader(new Header { ProgramID = "test", Width = 32, Height = 24, BitsPerPixel = 16, FrameCount = 3, Observer = "", Instrument = "", Telescope = "", DateUTC = DateTime.UtcNow });
				for (int i = 0; i < 3; i++)
				{
					// Frame i has its star at x = 8 + 6i on row 12, so the three frames put it at
					// x = 8, 14 and 20.
					ser.WriteFrame(Frames.Star(32, 24, 8 + i * 6, 12), i);
				}
			}
			CaptureSource source = Frames.Open(path);
			try
			{
				Assert.Equal(CameraStates.SerVideo, source.sourceKind);
				ushort[] shown = Frames.Shown(source);
				// The star of the last frame is the brightest spot: samples are read unflipped.
				Assert.Equal(shown.Max(), shown[(20 + 12 * 32) * 3]);
				// (2, 2) is sky in all three frames.
				Assert.True(shown[(2 + 2 * 32) * 3] < shown.Max());
			}
			finally
			{
				source.Dispose();
			}
		}

		[Fact]
		public void SavesTheShownFrameInEachFormat()
		{
			CaptureSource source = Frames.Open(Frames.StarFiles(Frames.Folder(), 1));
			string folder = Frames.Folder();
			try
			{
				// The format is chosen from each name's extension, and all three files come from
				// the same shown frame.
				foreach (string name in new[] { "shown.fits", "shown.bmp", "shown.png" })
				{
					source.SaveCurrentFrame(Path.Combine(folder, name));
				}
				using (FitFile fits = Frames.ReadFits(Path.Combine(folder, "shown.fits")))
				{
					Assert.Equal(64, fits.Header.Width);
				}
				foreach (string name in new[] { "shown.bmp", "shown.png" })
				{
					using (ImgFile picture = new ImgFile(Path.Combine(folder, name)))
					{
						Assert.Equal(48, picture.ReadHeader().Height);
					}
				}
			}
			finally
			{
				source.Dispose();
			}
		}

		[Fact]
		public void CapturesTheFramesAsked()
		{
			CaptureSource source = Frames.Open(Frames.StarFiles(Frames.Folder(), 4));
			string folder = Frames.Folder();
			int reported = 0;
			try
			{
				// Four files are read but only three frames are asked for, so exactly three files
				// must appear.
				source.FrameCounter(3);
				source.savePath = Path.Combine(folder, "cap.fits");
				source.AddFrameReadyHandler(new EventHandler<SizeEventArgs>((sender, e) => reported = e.Height));
				source.Saving(true);
				Frames.Replayed(source);
				// Captured files are numbered from 0001, and no other file is written to the
				// folder.
				Assert.Equal(new[] { "cap_0001.fits", "cap_0002.fits", "cap_0003.fits" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
				Assert.Equal(3, reported);
				// Saving switches itself off once the count is reached.
				Assert.False(source.Saving());
			}
			finally
			{
				source.Dispose();
			}
		}

		[Fact]
		public void DarkFrameIsSubtractedAndCleared()
		{
			string folder = Frames.Folder();
			CaptureSource source = Frames.Open(Frames.StarFiles(folder, 1));
			try
			{
				ushort light = source.AverageAdu();
				// The dark is a flat 800, because sky and peak are both 800. Every light sample is
				// at least 1000, so subtracting it never goes below zero.
				source.darkFramePath = Frames.WriteFits(Path.Combine(folder, "dark.fits"), Frames.Star(64, 48, 0, 0, 800, 800), 64, 48);
				source.Running(true);
				Frames.Replayed(source);
				Assert.True(source.LastMeasure() > 1);
				// With nothing clipped, the average falls by exactly 800.
				Assert.Equal(light - 800, source.AverageAdu());
				// An empty path clears the dark, and the next pass must restore the original
				// average.
				source.darkFramePath = "";
				source.Running(true);
				Frames.Replayed(source);
				Assert.Equal(0, source.LastMeasure());
				Assert.Equal(light, source.AverageAdu());
			}
			finally
			{
				source.Dispose();
			}
		}

		[Fact]
		public void DebayersThePatternPicked()
		{
			// A red field seen through an RGGB mosaic: only the red sites are bright.
			ushort[] mosaic = new ushort[32 * 24 * 3];
			for (int i = 0; i < 32 * 24; i++)
			{
				// i % 32 is x and i / 32 is y, so only even x on even rows gets 50000, the red
				// sites of an RGGB mosaic.
				ushort value = (ushort)((i % 32) % 2 == 0 && (i / 32) % 2 == 0 ? 50000 : 3000);
				mosaic[i * 3] = mosaic[i * 3 + 1] = mosaic[i * 3 + 2] = value;
			}
			CaptureSource source = Frames.Open(new Collection<string> { Frames.WriteFits(Path.Combine(Frames.Folder(), "rggb.fits"), mosaic, 32, 24) });
			try
			{
				ComboBox combo = new ComboBox();
				combo.Items.AddRange(new object[] { "RGGB", "GRBG", "GBRG", "BGGR", "none" });
				combo.SelectedIndex = 0;
				// Index 0 selects RGGB, and the handler is called directly, as a change of the
				// combo would call it.
				source.OnBayerComboChanged(combo, EventArgs.Empty);
				source.Running(true);
				Frames.Replayed(source);
				ushort[] shown = Frames.Shown(source);
				// (11, 11) has odd x and odd y, a blue site under RGGB, so its red value has to
				// come from the neighbouring red sites.
				int pixel = (11 + 11 * 32) * 3;
				// Samples run blue, green, red.
				Assert.True(shown[pixel + 2] > 30000);
				Assert.True(shown[pixel] < 5000);
			}
			finally
			{
				source.Dispose();
			}
		}

		[Fact]
		public void EquipmentReachesTheSavedHeader()
		{
			CaptureSource source = Frames.Open(Frames.StarFiles(Frames.Folder(), 1));
			try
			{
				foreach (TextBox box in All(source.preview.StatsPanel).OfType<TextBox>())
				{
					// Boxes with other names keep their text.
					box.Text = box.Name == "focallength" ? "800" : box.Name == "diameter" ? "150" : box.Name == "instrument" || box.Name == "observer" || box.Name == "telescope" ? box.Name + "1" : box.Text;
				}
				string path = Path.Combine(Frames.Folder(), "equipment.fits");
				source.SaveCurrentFrame(path);
				using (FitFile fits = Frames.ReadFits(path))
				{
					Assert.Equal("instrument1", fits.Header.Instrument.Trim());
					Assert.Equal("observer1", fits.Header.Observer.Trim());
					Assert.Equal("telescope1", fits.Header.Telescope.Trim());
					// FocalLenght is the header field's own name.
					Assert.Equal(800, fits.Header.FocalLenght);
					Assert.Equal(150, fits.Header.Diameter);
				}
			}
			finally
			{
				source.Dispose();
			}
		}

		[Fact]
		public void AlignsFramesOnThePickedStar()
		{
			string folder = Frames.Folder();
			CaptureSource source = Frames.Open(Frames.StarFiles(folder, 3));
			try
			{
				source.preview.Overlay.searchRegion = 20;
				source.alternateSavePath = Path.Combine(folder, "aligned.fits");
				source.AlternateSaving(true);
				source.preview.Overlay.Aligning = true;
				source.Running(true);
				// A click on the first frame's star, as the preview passes it on.
				Assert.True(StartTests.Wait(() =>
				{
					// The click is repeated on every poll until the third aligned file exists.
					source.preview.OnPreviewMouseUp(new Control(), new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0));
					return File.Exists(Path.Combine(folder, "aligned_0002.fits"));
				}));
				for (int i = 0; i < 3; i++)
				{
					// Aligned files are numbered from 0000, unlike the captures in
					// CapturesTheFramesAsked.
					using (FitFile fits = Frames.ReadFits(Path.Combine(folder, "aligned_000" + i + ".fits")))
					{
						ushort[] frame = fits.ReadIntRGBArray(3);
						// The files' stars sit at (20, 20), (23, 21) and (26, 22), so a bright
						// (20, 20) in every output shows each frame was shifted onto the first
						// one's star.
						Assert.True(frame[(20 + 20 * 64) * 3] > 30000);
					}
				}
			}
			finally
			{
				source.Dispose();
			}
		}

		[Fact]
		public void DisconnectAndCloseTearDownTheSource()
		{
			MainForm form = StartTests.NewMainForm();
			foreach (string action in new[] { "toolbar", "tab" })
			{
				// Each pass adds a fresh tab, and the asserts after it require the previous pass
				// to have removed its own tab.
				form.AddTab(Frames.StarFiles(Frames.Folder(), 2));
				CaptureToolBar toolbar = form.Controls.OfType<CaptureToolBar>().Single();
				CapturePreviewTab tab = (CapturePreviewTab)All(form).OfType<CapturePreviewTab>().Single();
				// The device the tab publishes is named from the toolbar text and the session id.
				string device = tab.StatsPanel == null ? null : toolbar.Text + "@" + MainForm.SessionID;
				Assert.NotNull(MainForm.Driver.GetDevice(device));
				if (action == "toolbar")
				{
					// The button's click, which PerformClick skips on a window not shown.
					Button disconnect = toolbar.Controls.OfType<Button>().Single(b => b.Text == "Disconnect this stream");
					typeof(Button).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(disconnect, new object[] { EventArgs.Empty });
				}
				else
				{
					ToolStripMenuItem actions = (ToolStripMenuItem)tab.Controls.OfType<MenuStrip>().Single().Items[0];
					// Close is looked up by its text in the tab's first menu.
					actions.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Close").PerformClick();
				}
				Assert.Empty(form.Controls.OfType<CaptureToolBar>());
				Assert.Empty(All(form).OfType<CapturePreviewTab>());
				Assert.Null(MainForm.Driver.GetDevice(device));
				// The control panel went with its tab, and its status timer with it.
				System.Threading.Timer status = (System.Threading.Timer)typeof(CameraControlPanel).GetField("statusTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tab.StatsPanel);
				Assert.Throws<ObjectDisposedException>(() => status.Change(100, 0));
			}
		}

		[Fact]
		public void ATabWithoutASourceBuildsAndResizes()
		{
			StartTests.CompilePlugins();
			using (Form window = new Form())
			{
				TabControl tabs = new TabControl { Dock = DockStyle.Fill };
				window.Controls.Add(tabs);
				// A tab is built with no source, unlike the tabs Frames.Opened builds.
				CapturePreviewTab tab = new CapturePreviewTab("empty", 0);
				tabs.Controls.Add(tab);
				window.Show();
				window.Size = new Size(640, 480);
				// DoEvents processes the pending show and resize messages before the menu is
				// checked.
				Application.DoEvents();
				Assert.Equal("Actions", tab.Controls.OfType<MenuStrip>().Single().Items[0].Text);
			}
		}

		internal static Control[] All(Control parent)
		{
			// This returns every descendant depth-first, each parent before its children, and
			// leaves out the root itself.
			return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray();
		}
	}
}

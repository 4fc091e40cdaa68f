/*
 * Checks the building blocks on hand-made data: star finding and matching on synthetic skies,
 * FITS, SER and bitmap files written and read back, and a capture source's frame maths and
 * counters. Frames are flat ushort arrays with three samples a pixel, row after row, so pixel (x,
 * y) of a w-wide frame starts at index (x + y × w) × 3. The byte-level tests build file headers by
 * hand, and the large SER file is deleted afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using AstroFiles;
using CameraCapture;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The rules the jobs rest on: the file formats, the frame maths and the source's counters.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void FindsAndMatchesStars()
		{
			Point[] pattern = { new Point(20, 20), new Point(90, 30), new Point(50, 70) };
			// Finds the three stars of a 120 × 90 sky; centres are compared sorted by X so the
			// test does not depend on the order found.
			Collection<Star> stars = Utils.findStars(Sky(pattern, 0, 0), new Rectangle(0, 0, 20, 20), 30000, 120, 90);
			Assert.Equal(pattern.OrderBy(p => p.X), stars.Select(s => s.Center).OrderBy(p => p.X));
			// The farthest pair is (20, 20) and (90, 30), about 70.7 apart, against 58.3 and 56.6
			// for the other two pairs.
			Star[] farest = Utils.getFarestStars(stars);
			Assert.Equal(new[] { new Point(20, 20), new Point(90, 30) }, farest.Select(s => s.Center).OrderBy(p => p.X));
			// The same pattern shifted by (8, 5) still matches, while a differently shaped pattern
			// below gives no match.
			Collection<Star> moved = Utils.findStars(Sky(pattern, 8, 5), new Rectangle(0, 0, 20, 20), 30000, 120, 90);
			Assert.NotEmpty(Utils.findMatches(stars, moved, 2));
			Collection<Star> other = Utils.findStars(Sky(new[] { new Point(20, 20), new Point(100, 20), new Point(25, 80) }, 0, 0), new Rectangle(0, 0, 20, 20), 30000, 120, 90);
			Assert.Empty(Utils.findMatches(stars, other, 2));
			// Every star of a moved pattern is matched, also those whose triangles come first in
			// a later star's list.
			Point[] four = { new Point(99, 58), new Point(104, 23), new Point(10, 12), new Point(19, 76) };
			Collection<Star> first = new Collection<Star>(four.Select(p => new Star(p, 3)).ToList());
			Collection<Star> shifted = new Collection<Star>(four.Select(p => new Star(new Point(p.X + 8, p.Y + 5), 3)).ToList());
			Assert.Equal(4, Utils.findMatches(first, shifted, 2).Count);
		}

		private static ushort[] Sky(Point[] stars, int dx, int dy)
		{
			// Each star is drawn on its own frame and merged with Math.Max, so overlapping halos
			// keep the brighter sample instead of adding up past 65535.
			ushort[] frame = new ushort[120 * 90 * 3];
			foreach (Point star in stars)
			{
				ushort[] one = Frames.Star(120, 90, star.X + dx, star.Y + dy, 0);
				for (int i = 0; i < frame.Length; i++)
				{
					frame[i] = Math.Max(frame[i], one[i]);
				}
			}
			return frame;
		}

		[Fact]
		public void FitsRoundTripsHeaderAndData()
		{
			ushort[] frame = Frames.Star(16, 8, 5, 4);
			frame[1] = 200;
			string path = Path.Combine(Frames.Folder(), "round.fits");
			using (FitFile file = new FitFile(path))
			{
				file.WriteHeader(new Header { Width = 16, Height = 8, BitsPerPixel = 16, FrameCount = 3, ExpTime = 2.5, Observer = "me", FocalLenght = 700, BinX = 2, StartX = 4 });
				file.WriteFrame(frame);
			}
			using (FitFile file = Frames.ReadFits(path))
			{
				// Assert.Equal on object arrays compares boxed values with their types, so BinX is
				// expected as a short and the focal length as a double; BytesPerPixel, 2, is not
				// written and follows from 16 bits a pixel.
				Assert.Equal(new object[] { 16, 8, 16, 2, 3, 2.5, "me", 700.0, (short)2, 4 }, new object[] { file.Header.Width, file.Header.Height, file.Header.BitsPerPixel, file.Header.BytesPerPixel, file.Header.FrameCount, file.Header.ExpTime, file.Header.Observer.Trim(), file.Header.FocalLenght, file.Header.BinX, file.Header.StartX });
				Assert.Equal(frame, file.ReadIntRGBArray(3));
				Assert.Equal(frame[2], file.ReadIntArray(1)[0]);
				// The matrix is indexed [x, y]: [5, 4] is the first sample of pixel (5, 4), at (5
				// + 4 × 16) × 3 = 207.
				Assert.Equal(frame[(5 + 4 * 16) * 3], file.ReadIntMatrix(1)[5, 4]);
				Assert.Null(file.ReadIntRGBArray());
				Assert.Null(file.ReadIntMatrix());
			}
		}

		[Fact]
		public void FitsReadsUnsignedSamplesWithTheirOffset()
		{
			// BITPIX 16 with BZERO 32768, as cameras write it: 200 is stored as 200 - 32768.
			string cards = string.Concat(new[] { "SIMPLE  = T", "BITPIX  = 16", "NAXIS   = 2", "NAXIS1  = 2", "NAXIS2  = 1", "BZERO   = 32768", "END" }.Select(c => c.PadRight(80)));
			// Two 2880-byte blocks: the 80-character cards padded to fill the first, the samples
			// at the start of the second, big-endian as FITS stores them.
			byte[] data = new byte[2880 * 2];
			System.Text.Encoding.ASCII.GetBytes(cards.PadRight(2880)).CopyTo(data, 0);
			new byte[] { 0x80, 0xC8, 0x80, 0x05 }.CopyTo(data, 2880);
			using (FitFile file = new FitFile(new MemoryStream(data)))
			{
				file.ReadHeader();
				Assert.Equal(new ushort[] { 200, 200, 200, 5, 5, 5 }, file.ReadIntRGBArray(1));
			}
		}

		[Fact]
		public void FitsHeadersEndWhereTheirCardsSay()
		{
			// 33 keyword cards and 3 comments put END in the second block, so the data starts at
			// 5760; the decimal point is read the same under any culture.
			string[] keywords = { "SIMPLE  = T", "BITPIX  = 16", "NAXIS   = 2", "NAXIS1  = 1", "NAXIS2  = 1", "EXPTIME = 1.5" };
			// Thirty-six cards fill exactly the 2880-byte first block, so END opens the second and
			// the data moves to the third.
			string cards = string.Concat(keywords.Concat(Enumerable.Range(0, 27).Select(i => "KEY" + i + "    = 1")).Concat(new[] { "COMMENT a", "COMMENT b", "HISTORY c", "END" }).Select(c => c.PadRight(80)));
			byte[] data = new byte[2880 * 3];
			System.Text.Encoding.ASCII.GetBytes(cards).CopyTo(data, 0);
			new byte[] { 0x80, 0x07 }.CopyTo(data, 5760);
			System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// German culture writes a decimal comma, so a culture-dependent parse of 1.5 would go
			// wrong.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				using (FitFile file = new FitFile(new MemoryStream(data)))
				{
					Assert.Equal(1.5, file.ReadHeader().ExpTime);
					Assert.Equal(new ushort[] { 7, 7, 7 }, file.ReadIntRGBArray(1));
				}
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}
			// A file cut before its END card still gives its header.
			using (FitFile file = new FitFile(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(cards.Substring(0, 400)))))
			{
				// 400 characters hold only the first five cards; the five-second limit catches a
				// read that keeps looking for END.
				Assert.True(System.Threading.Tasks.Task.Run(() => file.ReadHeader()).Wait(5000));
			}
		}

		[Fact]
		public void SerReadsDeepSamplesAndLateFrames()
		{
			// 12 bits a sample take two bytes.
			byte[] data = new byte[178 + 4];
			// The 178-byte header is zeroed except for the four integers written here, and the two
			// samples follow it.
			BitConverter.GetBytes(2).CopyTo(data, 26);
			BitConverter.GetBytes(1).CopyTo(data, 30);
			BitConverter.GetBytes(12).CopyTo(data, 34);
			BitConverter.GetBytes(1).CopyTo(data, 38);
			new byte[] { 0x34, 0x0F, 0x05, 0x00 }.CopyTo(data, 178);
			using (SerFile ser = new SerFile(new MemoryStream(data)))
			{
				Assert.Equal(2, ser.ReadHeader().BytesPerPixel);
				// Samples are little-endian: bytes 0x34, 0x0F give 0x0F34.
				Assert.Equal(new ushort[] { 0x0F34, 5 }, ser.ReadIntArray(0));
			}
			// Frame 1100 of 2-megabyte frames lies past 2 GB.
			string path = Path.Combine(Frames.Folder(), "long.ser");
			// 1100 × 2,097,152 bytes = 2,306,867,200, more than a signed 32-bit offset holds.
			ushort[] frame = Frames.Star(1024, 1024, 500, 500, 300, 40000);
			using (SerFile ser = new SerFile(path))
			{
				ser.WriteHeader(new Header { ProgramID = "long", Width = 1024, Height = 1024, BitsPerPixel = 16, FrameCount = 1101, Observer = "", Instrument = "", Telescope = "", DateUTC = DateTime.UtcNow });
				// Only the last frame is written; reading frame 0 below checks that the gap before
				// it reads as zeros.
				ser.WriteFrame(frame, 1100);
			}
			try
			{
				using (SerFile ser = new SerFile(path))
				{
					ser.ReadHeader();
					ushort[] late = ser.ReadIntArray(1100);
					// ReadIntArray has one sample a pixel here, so pixel (500, 500) is at 500 +
					// 500 × 1024.
					Assert.Equal(new ushort[] { 300, 40000 }, new[] { late[0], late[500 + 500 * 1024] });
					Assert.Equal(40000, ser.ReadIntMatrix(1100)[500, 500]);
					Assert.Equal(0, ser.ReadIntArray(0)[0]);
				}
			}
			finally
			{
				// The file is over 2 GB, so it is removed even when an assertion fails.
				File.Delete(path);
			}
		}

		[Fact]
		public void PicturesReadPalettesAndPaddedRows()
		{
			string folder = Frames.Folder();
			// An indexed picture whose first pixel uses the last palette entry.
			using (Bitmap indexed = new Bitmap(4, 2, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
			{
				System.Drawing.Imaging.ColorPalette palette = indexed.Palette;
				palette.Entries[255] = Color.FromArgb(30, 60, 90);
				indexed.Palette = palette;
				System.Drawing.Imaging.BitmapData bits = indexed.LockBits(new Rectangle(0, 0, 4, 2), System.Drawing.Imaging.ImageLockMode.WriteOnly, indexed.PixelFormat);
				System.Runtime.InteropServices.Marshal.WriteByte(bits.Scan0, 255);
				indexed.UnlockBits(bits);
				indexed.Save(Path.Combine(folder, "indexed.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
			}
			using (ImgFile picture = new ImgFile(Path.Combine(folder, "indexed.bmp")))
			{
				picture.ReadHeader();
				// Samples come out blue, green, red: the entry (30, 60, 90) reads as 90, 60, 30.
				Assert.Equal(new ushort[] { 90, 60, 30 }, picture.ReadIntRGBArray().Take(3));
			}
			// Five 24-bit pixels fill 15 bytes of a 16-byte row.
			ushort[] frame = new ushort[5 * 3 * 3];
			for (int i = 0; i < frame.Length; i++)
			{
				frame[i] = (ushort)(i * 1000);
			}
			string path = Path.Combine(folder, "narrow.bmp");
			using (Bitmap narrow = Utils.ReadRGBBitmap(frame, 5, 3))
			{
				// The first sample of each triple goes to blue and the third to red, each cut to 8
				// bits by >> 8.
				Assert.Equal(Color.FromArgb(frame[(1 + 2 * 5) * 3 + 2] >> 8, frame[(1 + 2 * 5) * 3 + 1] >> 8, frame[(1 + 2 * 5) * 3] >> 8), narrow.GetPixel(1, 2));
				narrow.Save(path, System.Drawing.Imaging.ImageFormat.Bmp);
			}
			using (ImgFile picture = new ImgFile(path))
			{
				picture.ReadHeader();
				// Reading back skips the padding byte of each row, giving the same 8-bit values in
				// the original order.
				Assert.Equal(frame.Select(v => (ushort)(v >> 8)), picture.ReadIntRGBArray());
				// The matrix holds each pixel's samples, each divided by 3 and summed; for pixel
				// (2, 1): 82/3 + 85/3 + 89/3 = 27 + 28 + 29 = 84.
				Assert.Equal((frame[21] >> 8) / 3 + (frame[22] >> 8) / 3 + (frame[23] >> 8) / 3, picture.ReadIntMatrix()[2, 1]);
			}
		}

		[Fact]
		public void SerRoundTripsHeaderAndFrames()
		{
			string path = Path.Combine(Frames.Folder(), "round.ser");
			DateTime date = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			using (SerFile ser = new SerFile(path))
			{
				ser.WriteHeader(new Header { ProgramID = "prog", Width = 4, Height = 2, BitsPerPixel = 16, FrameCount = 2, Observer = "obs", Instrument = "cam", Telescope = "scope", DateUTC = date });
				// A star centred outside the 4 × 2 frame leaves only its background, so every
				// sample is 300.
				ser.WriteFrame(Frames.Star(4, 2, 9, 9, 300), 0);
				ser.WriteFrame(Frames.Star(4, 2, 1, 1, 40000, 65535), 1);
			}
			using (SerFile ser = new SerFile(path))
			{
				Header header = ser.ReadHeader();
				Assert.Equal(new object[] { "prog", 4, 2, 16, 2, 2, "obs", "cam", "scope", date }, new object[] { header.ProgramID, header.Width, header.Height, header.BitsPerPixel, header.BytesPerPixel, header.FrameCount, header.Observer, header.Instrument, header.Telescope, header.DateUTC });
				Assert.True(ser.ReadIntRGBArray(0).All(v => v == 300));
				Assert.True(ser.ReadIntRGBArray(1).All(v => v == 40000 || v == 65535));
				Assert.Equal(Frames.Star(4, 2, 1, 1, 40000, 65535), ser.ReadIntRGBArray(1));
				Assert.Equal(65535, ser.ReadIntMatrix(1)[1, 1]);
				Assert.Equal(300, ser.ReadIntRGBMatrix(0)[3, 1]);
			}
		}

		[Fact]
		public void FrameMathsStretchShiftAndDebayer()
		{
			// The lowest input maps to 0 and the highest to 65535, linearly: (2000 − 1000) × 65535
			// / 2000 = 32767.5 gives 32767.
			Assert.Equal(new ushort[] { 0, 32767, 65535 }, Utils.StretchHisto(new ushort[] { 1000, 2000, 3000 }));
			ushort[] line = new ushort[8 * 3];
			line[0] = line[1] = line[2] = 500;
			// Shifting an 8 × 1 line by 5 moves pixel 0 to pixel 5 and leaves 0 where nothing
			// moved in.
			ushort[] shifted = Utils.Traslate(line, 8, 1, new Size(5, 0));
			Assert.Equal(500, shifted[5 * 3]);
			Assert.Equal(0, shifted[0]);
			// An RGGB mosaic: red at even rows and columns, blue at odd ones, green elsewhere.
			ushort[] mosaic = new ushort[4 * 4 * 3];
			for (int i = 0; i < 16; i++)
			{
				int x = i % 4, y = i / 4;
				mosaic[i * 3] = (ushort)(x % 2 == 0 && y % 2 == 0 ? 900 : x % 2 == 1 && y % 2 == 1 ? 100 : 500);
			}
			ushort[] colour = Utils.DeBayer(mosaic, BayerType.RGGB, 4, 4);
			int pixel = (2 + 2 * 4) * 3;
			// Pixel (2, 2) is a red site; its output comes out blue 100, green 500, red 900, the
			// same sample order as the bitmaps.
			Assert.Equal(new ushort[] { 100, 500, 900 }, new[] { colour[pixel], colour[pixel + 1], colour[pixel + 2] });
		}

		[Fact]
		public void SourceCountersLatchAndClamp()
		{
			CaptureSource source = Frames.Open(Frames.StarFiles(Frames.Folder(), 2));
			try
			{
				// Asking for 250 frames of a two-file source is clamped to 2.
				source.FrameCounter(250);
				Assert.Equal(2, source.FrameCounter());
				// Saving latches off once it has no path, and stays off when a path comes later.
				source.Saving(true);
				Frames.Replayed(source);
				Assert.False(source.Saving());
				source.savePath = Path.Combine(Frames.Folder(), "late.fits");
				Assert.False(source.Saving());
			}
			finally
			{
				source.Dispose();
			}
		}

		[Fact]
		public void DarkSubtractionStopsAtZero()
		{
			string folder = Frames.Folder();
			CaptureSource source = Frames.Open(Frames.StarFiles(folder, 1));
			try
			{
				source.darkFramePath = Frames.WriteFits(Path.Combine(folder, "bright.fits"), Frames.Star(64, 48, 0, 0, 4000, 4000), 64, 48);
				ushort[] light = Frames.Star(64, 48, 20, 20, 1000, 60000);
				ushort[] result = source.ApplyDarkFrame(light, 64, 48);
				// At pixel (1, 1) the light is darker than the dark frame, and the difference is
				// held at 0 instead of wrapping round as a ushort.
				Assert.Equal(0, result[(1 + 64) * 3]);
				// At the star's centre the light's 60000 less the dark's 4000 leaves 56000.
				Assert.Equal(60000 - 4000, result[(20 + 20 * 64) * 3]);
			}
			finally
			{
				source.Dispose();
			}
		}
	}
}

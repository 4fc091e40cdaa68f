// Part of a small implementation of the INDI protocol (XML over TCP), written for this program
// because no package registry serves an INDI library for .NET: a CCD camera seen through the
// standard CCD properties of one device of an INDIClient. Its getters read the device's
// properties, its setters send new values, and each BLOB the device sends is handed on as an
// image. On a client with no connection it is a read-only view, since nothing can be sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace INDI
{
	public class ImageReceivedEventArgs : EventArgs
	{
		public string Format;
		public byte[] ImageData;

		public ImageReceivedEventArgs(string format, byte[] imageData)
		{
			Format = format;
			ImageData = imageData;
		}
	}

	public class INDICamera : IDisposable
	{
		private readonly INDIClient client;
		private EventHandler<ImageReceivedEventArgs> imageReceived;
		private bool listening;

		public INDICamera(string deviceName, INDIClient client)
		{
			Name = deviceName;
			this.client = client;
		}

		public string Name { get; private set; }

		/// <summary>
		/// Raised on the client's reading thread with each BLOB the device sends. Zlib data
		/// (".z") is inflated first and handed on under the format without ".z".
		/// </summary>
		public event EventHandler<ImageReceivedEventArgs> ImageReceived
		{
			add
			{
				if (!listening)
				{
					listening = true;
					client.Updated += OnUpdated;
				}
				imageReceived += value;
			}
			remove
			{
				imageReceived -= value;
			}
		}

		/// <summary>
		/// Setting true connects the device, asks for its BLOBs and waits up to ten seconds until
		/// it reports itself connected and has defined its exposure.
		/// </summary>
		public bool Connected
		{
			get { return Switch("CONNECTION", "CONNECT"); }
			set
			{
				client.SendNewValues(Name, "CONNECTION", "Switch", new KeyValuePair<string, string>(value ? "CONNECT" : "DISCONNECT", "On"));
				if (value && client.Connected)
				{
					client.EnableBlob(Name);
					for (int wait = 0; wait < 100 && !(Connected && Device != null && Device.GetVector("CCD_EXPOSURE") != null); wait++)
					{
						Thread.Sleep(100);
					}
				}
			}
		}

		/// <summary>
		/// Asks for compression only where the device offers CCD_COMPRESS (zlib), which is
		/// inflated here; other compressions are left off.
		/// </summary>
		public bool CompessionEnabled
		{
			get { return Switch("CCD_COMPRESSION", "CCD_COMPRESS"); }
			set
			{
				if (Device != null && Device.GetSwitch("CCD_COMPRESSION", "CCD_COMPRESS") != null)
				{
					client.SendNewValues(Name, "CCD_COMPRESSION", "Switch", new KeyValuePair<string, string>(value ? "CCD_COMPRESS" : "CCD_RAW", "On"));
				}
			}
		}

		public double ExposureTime { get { return Number("CCD_EXPOSURE", "CCD_EXPOSURE_VALUE"); } }

		public double MinExposure { get { return Limit("CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", n => n.min); } }

		public double MaxExposure { get { return Limit("CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", n => n.max); } }

		public double ExposureStep { get { return Limit("CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", n => n.step); } }

		public void StartExposure(double duration)
		{
			SetNumber("CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", duration);
		}

		public short BinX
		{
			get { return (short)Math.Max(1, Number("CCD_BINNING", "HOR_BIN")); }
			set { SetNumber("CCD_BINNING", "HOR_BIN", value); }
		}

		public short BinY
		{
			get { return (short)Math.Max(1, Number("CCD_BINNING", "VER_BIN")); }
			set { SetNumber("CCD_BINNING", "VER_BIN", value); }
		}

		public short MaxBinX { get { return (short)Math.Max(1, Limit("CCD_BINNING", "HOR_BIN", n => n.max)); } }

		public short MaxBinY { get { return (short)Math.Max(1, Limit("CCD_BINNING", "VER_BIN", n => n.max)); } }

		/// <summary>
		/// The frame's origin in sensor pixels, as CCD_FRAME holds it.
		/// </summary>
		public int StartX
		{
			get { return (int)Number("CCD_FRAME", "X"); }
			set { SetNumber("CCD_FRAME", "X", value); }
		}

		public int StartY
		{
			get { return (int)Number("CCD_FRAME", "Y"); }
			set { SetNumber("CCD_FRAME", "Y", value); }
		}

		/// <summary>
		/// The frame's size in binned pixels, the size of the images; CCD_FRAME holds it in sensor
		/// pixels.
		/// </summary>
		public int Width
		{
			get { return (int)Number("CCD_FRAME", "WIDTH") / BinX; }
			set { SetNumber("CCD_FRAME", "WIDTH", value * BinX); }
		}

		public int Height
		{
			get { return (int)Number("CCD_FRAME", "HEIGHT") / BinY; }
			set { SetNumber("CCD_FRAME", "HEIGHT", value * BinY); }
		}

		public int FullWidth { get { return (int)Number("CCD_INFO", "CCD_MAX_X"); } }

		public int FullHeight { get { return (int)Number("CCD_INFO", "CCD_MAX_Y"); } }

		public double PixelSizeX { get { return Number("CCD_INFO", "CCD_PIXEL_SIZE_X"); } }

		public double PixelSizeY { get { return Number("CCD_INFO", "CCD_PIXEL_SIZE_Y"); } }

		public double MaxADU { get { return Math.Pow(2, Number("CCD_INFO", "CCD_BITSPERPIXEL")) - 1; } }

		public double CCDTemperature
		{
			get { return Number("CCD_TEMPERATURE", "CCD_TEMPERATURE_VALUE"); }
			set { SetNumber("CCD_TEMPERATURE", "CCD_TEMPERATURE_VALUE", value); }
		}

		public bool CanSetCCDTemperature
		{
			get
			{
				IVector vector = Device?.GetVector("CCD_TEMPERATURE");
				return vector != null && vector.Perm != "ro";
			}
		}

		public short BayerX { get { return Offset("CFA_OFFSET_X"); } }

		public short BayerY { get { return Offset("CFA_OFFSET_Y"); } }

		public void Dispose()
		{
			if (listening)
			{
				client.Updated -= OnUpdated;
				listening = false;
			}
		}

		private INDIDevice Device
		{
			get { return client.GetDevice(Name); }
		}

		private double Number(string vector, string element)
		{
			INDINumber number = Device?.GetNumber(vector, element);
			return number == null ? 0 : number.value;
		}

		private double Limit(string vector, string element, Func<INDINumber, double> limit)
		{
			INDINumber number = Device?.GetNumber(vector, element);
			return number == null ? 0 : limit(number);
		}

		private bool Switch(string vector, string element)
		{
			INDISwitch item = Device?.GetSwitch(vector, element);
			return item != null && item.value;
		}

		private short Offset(string element)
		{
			INDIText text = Device?.GetText("CCD_CFA", element);
			short value;
			return text != null && short.TryParse(text.value, out value) ? value : (short)0;
		}

		/// <summary>
		/// Sends the whole vector with one element changed, since drivers read every element of a
		/// new vector. The element takes the new value here at once, so that a second change sent
		/// before the server answers keeps the first.
		/// </summary>
		private void SetNumber(string vector, string element, double value)
		{
			INumberVector numbers = Device?.GetVector(vector) as INumberVector;
			if (numbers == null)
			{
				client.SendNewValues(Name, vector, "Number", new KeyValuePair<string, string>(element, IVector.Format(value)));
				return;
			}
			foreach (INDINumber number in numbers.Values.Where(n => n.name == element))
			{
				number.value = value;
			}
			client.SendNewValues(Name, vector, "Number", numbers.Values.Select(n => new KeyValuePair<string, string>(n.name, IVector.Format(n.value))).ToArray());
		}

		private void OnUpdated(object sender, VectorEventArgs e)
		{
			IBlobVector blobs = e.Vector as IBlobVector;
			if (blobs == null || e.Device != Name || imageReceived == null)
			{
				return;
			}
			foreach (INDIBlob blob in blobs.Values.Where(b => b.value != null && b.value.Length > 0))
			{
				string format = blob.format ?? "";
				byte[] data = blob.value;
				if (format.EndsWith(".z"))
				{
					data = Inflate(data);
					format = format.Substring(0, format.Length - 2);
				}
				EventHandler<ImageReceivedEventArgs> handler = imageReceived;
				if (handler != null)
				{
					handler(this, new ImageReceivedEventArgs(format, data));
				}
			}
		}

		/// <summary>
		/// Zlib data: a two-byte header, then deflate.
		/// </summary>
		private static byte[] Inflate(byte[] data)
		{
			using (DeflateStream inflater = new DeflateStream(new MemoryStream(data, 2, data.Length - 2), CompressionMode.Decompress))
			using (MemoryStream result = new MemoryStream())
			{
				inflater.CopyTo(result);
				return result.ToArray();
			}
		}
	}
}

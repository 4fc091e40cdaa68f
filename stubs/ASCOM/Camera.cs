// Stand-in for the ASCOM camera driver access (ASCOM.DriverAccess.Camera), which no package
// registry serves and which drives a real device. It holds the settings the program sets and,
// after StartExposure, a frame of NumX by NumY values computed from them, so that a capture
// source can be built and read on it. It is not a camera.
using System;

namespace ASCOM.DeviceInterface
{
	public enum SensorType
	{
		Monochrome,
		Color,
		RGGB,
		CMYG,
		CMYG2,
		LRGB
	}
}

namespace ASCOM
{
	public class NotConnectedException : Exception
	{
		public NotConnectedException() : base("The camera is not connected")
		{
		}
	}
}

namespace ASCOM.DriverAccess
{
	public class Camera : IDisposable
	{
		public const string StandInId = "ASCOM.StandIn.Camera";

		private int[,] image;

		public Camera(string id)
		{
			Name = id;
		}

		/// <summary>
		/// The chooser of the stand-in: it offers its one camera.
		/// </summary>
		public static string Choose(string id)
		{
			return StandInId;
		}

		public bool Connected { get; set; }
		public string Name { get; private set; }
		public string Description { get { return Name + " (stand-in)"; } }
		public string SensorName { get { return "StandIn"; } }
		public DeviceInterface.SensorType SensorType { get; set; } = DeviceInterface.SensorType.Monochrome;
		public short BayerOffsetX { get; set; }
		public short BayerOffsetY { get; set; }
		public short BinX { get; set; } = 1;
		public short BinY { get; set; } = 1;
		public short MaxBinX { get { return 4; } }
		public short MaxBinY { get { return 4; } }
		public short Gain { get; set; }
		public short GainMin { get { return 0; } }
		public short GainMax { get { return 100; } }
		public int StartX { get; set; }
		public int StartY { get; set; }
		public int NumX { get; set; } = 640;
		public int NumY { get; set; } = 480;
		public int CameraXSize { get { return 640; } }
		public int CameraYSize { get { return 480; } }
		public double ExposureMin { get { return 0.001; } }
		public double ExposureMax { get { return 3600; } }
		public double ExposureResolution { get { return 0.001; } }
		public int MaxADU { get { return 65535; } }
		public double PixelSizeX { get { return 5.6; } }
		public double PixelSizeY { get { return 5.6; } }
		public double SetCCDTemperature { get; set; }
		public double CCDTemperature { get { return SetCCDTemperature; } }
		public bool CanAsymmetricBin { get { return true; } }
		public bool CanSetCCDTemperature { get { return true; } }
		public bool ImageReady { get { return image != null; } }
		public object ImageArray { get { return image; } }

		/// <summary>
		/// Makes the frame at once: a gradient over the sensor position, scaled by the exposure and
		/// the gain and clipped at MaxADU.
		/// </summary>
		public void StartExposure(double duration, bool light)
		{
			if (!Connected)
			{
				throw new NotConnectedException();
			}
			int[,] frame = new int[NumX, NumY];
			for (int x = 0; x < NumX; x++)
			{
				for (int y = 0; y < NumY; y++)
				{
					double value = ((StartX + x) * BinX + (StartY + y) * BinY) * duration * (Gain + 1);
					frame[x, y] = (int)Math.Min(MaxADU, value);
				}
			}
			image = frame;
		}

		public void Dispose()
		{
			image = null;
		}
	}
}

/*
 * Wraps one image source (an ASCOM camera, an INDI camera, a list of image files or a SER video)
 * behind getter and setter method pairs. Each getter asks the live device first and falls back to
 * a cached field when the source is a file or the device call throws. Initialize picks the source
 * from the runtime type of the object it receives, starts a background reader for the polled
 * kinds, mirrors camera settings as INDI properties on MainForm.Driver, and opens a preview tab.
 * Each frame goes through ApplyDarkFrame, optional debayering, SaveFrame, PublishFitsBlob, a
 * FrameIndex step and TryProcessFrame, which stretches the frame, runs plugins, aligns it and
 * draws it. The reader thread and UI handlers share the frame counters, which gate Running() and
 * Saving().
 */
using ASCOM.DeviceInterface;
using AstroFiles;
using RALVILOR;
using INDI;
using PluginsPack;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CameraCapture
{
	/// <summary>
	/// Dispose stops the reader, disconnects the device, unhooks Util.Update and the driver events,
	/// and removes the mirrored INDI device, so call it for every instance.
	/// </summary>
	internal class CaptureSource : IDisposable
	{
		/// <summary>
		/// Running() combines this with FrameIndex &lt; frameTotal. Set it only through
		/// Running(bool), which also resets the counters.
		/// </summary>
		private bool running = true;

		public bool autoStretch = true;

		public string deviceLabel = "";

		/// <summary>
		/// SaveFrame splits this into directory, name stem and extension and adds a numbered suffix
		/// per frame. An empty value makes Saving() report false.
		/// </summary>
		public string savePath = "";

		/// <summary>
		/// Target for the aligned frames written by AlignFrames through SaveAlternateFrame,
		/// numbered by alternateSavedCount.
		/// </summary>
		public string alternateSavePath = "";

		/// <summary>
		/// Used only by list sources. ReadImageFiles indexes it with FrameIndex().
		/// </summary>
		private Collection<string> files = new Collection<string>();

		/// <summary>
		/// Reference stars, picked once when alignment starts. The tracked pair below is searched
		/// again on each frame, and the offset between the two pairs drives the translate, scale
		/// and rotate steps.
		/// </summary>
		public Star primaryStar;

		public Star secondaryStar;

		public Star primaryStarTracked;

		public Star secondaryStarTracked;

		/// <summary>
		/// SelectStar clears this and blocks until it becomes true, so another thread must set it
		/// along with selectedX and selectedY.
		/// </summary>
		public bool starPicked;

		private bool savingEnabled;

		private bool alternateSavingEnabled;

		/// <summary>
		/// Upper bound for frameIndex, frameCounter and the alternate count. Camera sources set it
		/// to int.MaxValue at start and to long.MaxValue on each frame, so they never reach it.
		/// File sources set it to their frame count.
		/// </summary>
		public long frameTotal = 1L;

		/// <summary>
		/// Click position in frame pixels. SelectStar centres its search box here.
		/// </summary>
		public int selectedX;

		public int selectedY;

		public CapturePreviewTab preview;

		/// <summary>
		/// Random per instance. It keys this source's plugin list in Util.PluginsEnabled, filters
		/// HandleFrameTick calls, tags frameReady events and is passed to Util.Dispose.
		/// </summary>
		public int sessionKey;

		/// <summary>
		/// FITS file subtracted from every frame by ApplyDarkFrame. An empty string turns
		/// subtraction off.
		/// </summary>
		public string darkFramePath = "";

		public Collection<Star> stars = new Collection<Star>();

		/// <summary>
		/// The one-element array marks "no frame yet": TryProcessFrame does nothing until a real
		/// frame with Length &gt; 1 replaces it.
		/// </summary>
		private ushort[] rawFrame = new ushort[1];

		private int tabIndex;

		private Thread readingThread;

		private ASCOM.DriverAccess.Camera ascomCamera;

		public INDICamera indiCamera;

		/// <summary>
		/// Frames taken in the current run. Writing 0 through FrameIndex(int) also clears the
		/// saved, rejected and alternate counters.
		/// </summary>
		private int frameIndex;

		public Star lastStar;

		public Star lastStarPair;

		public double lastExposureTime;

		/// <summary>
		/// Clamped to frameTotal by its setter. Saving() stops once savedCount or frameIndex
		/// reaches it.
		/// </summary>
		private long frameCounter;

		public bool resetPending;

		public int savedCount;

		public int rejectedCount;

		public int alternateSavedCount;

		public string indiDeviceId = "";

		private string displayName = "";

		public string instrument = "";

		public string telescope = "";

		public string observer = "";

		public double focalLength = 1000.0;

		public double aperture = 200.0;

		/// <summary>
		/// Stretched, plugin-processed and possibly aligned copy of rawFrame. It is what the
		/// preview shows, what star finding searches, and what SaveCurrentFrame and the alternate
		/// save write.
		/// </summary>
		private ushort[] processedFrame;

		/// <summary>
		/// Picks the branch in every device accessor. List and SER sources match neither the Ascom
		/// nor the Indi case, so they read and write the cached fields.
		/// </summary>
		public CameraStates sourceKind;

		private bool reading;

		private SerFile serFile;

		/// <summary>
		/// Modes 0 to 3 debayer. Initialize sets 5, so frames stay raw until the combo box picks a
		/// mode.
		/// </summary>
		private int bayerMode = 4;

		/// <summary>
		/// Cached offset for file sources. SER initialisation stores -1 for a frame without a
		/// matching BayerType range.
		/// </summary>
		private short bayerOffsetX;

		private short bayerOffsetY;

		/// <summary>
		/// Cached binning. Width() and Height() divide by it when they fall back, and the ASCOM
		/// branches of StartX and Width(int) divide by it when they write.
		/// </summary>
		private short binX = 1;

		private short binY = 1;

		private double exposureTime = 1.0;

		private int startX;

		private int startY;

		/// <summary>
		/// Stored in unbinned sensor pixels: Width() returns width / BinX() on fallback, so 1024
		/// with bin 2 reads back as 512.
		/// </summary>
		private int width;

		private int height;

		private int fullWidth;

		private int fullHeight;

		private string cameraName = "";

		private double maxAdu;

		private double pixelSizeX;

		private double pixelSizeY;

		public static double defaultStretch = 2.0;

		/// <summary>
		/// Raised by SaveFrame after each numbered file is written, carrying sessionKey and
		/// savedCount.
		/// </summary>
		private event EventHandler<SizeEventArgs> frameReady;

		private event EventHandler<EventArgs> runningChanged;

		private event EventHandler<EventArgs> savingChanged;

		/// <summary>
		/// Signal-to-noise value from the last dark subtraction. It is 0 when no dark frame is set.
		/// </summary>
		private double lastMeasure;

		private ushort averageAdu;

		public void AddFrameReadyHandler(EventHandler<SizeEventArgs> handler)
		{
			// The events are field-like, so adding and removing a handler is lock-free and a
			// concurrent add or remove is never lost. The other add and remove methods do the same.
			frameReady += handler;
		}

		public void RemoveFrameReadyHandler(EventHandler<SizeEventArgs> handler)
		{
			frameReady -= handler;
		}

		/// <summary>
		/// Subscribes to runningChanged, which Running(bool) raises.
		/// </summary>
		public void AddRunningChangedHandler(EventHandler<EventArgs> handler)
		{
			runningChanged += handler;
		}

		public void RemoveRunningChangedHandler(EventHandler<EventArgs> handler)
		{
			runningChanged -= handler;
		}

		public void AddSavingChangedHandler(EventHandler<EventArgs> handler)
		{
			savingChanged += handler;
		}

		public void RemoveSavingChangedHandler(EventHandler<EventArgs> handler)
		{
			savingChanged -= handler;
		}

		/// <summary>
		/// Reading also updates the flag: it drops to false when savePath is empty, when savedCount
		/// reaches FrameCounter(), or when FrameIndex() does. It stays false until Saving(true).
		/// With frameCounter 10, the tenth SaveFrame raises savedCount to 10 and the next check
		/// turns saving off.
		/// </summary>
		public bool Saving()
		{
			savingEnabled = (savePath != "" && savedCount < FrameCounter() && FrameIndex() < FrameCounter() && savingEnabled);
			return savingEnabled;
		}

		/// <summary>
		/// Switching saving on or off also restarts the run through Running(value). That zeroes
		/// FrameIndex and the saved counter, so each recording numbers its files from _0001.
		/// Listeners get null event args.
		/// </summary>
		public void Saving(bool value)
		{
			savingEnabled = value;
			if (!value)
			{
				savePath = "";
			}
			Running(value);
			if (savingChanged != null)
			{
				savingChanged(this, null);
			}
		}

		/// <summary>
		/// Same self-clearing rule as Saving(), but bounded by frameTotal instead of frameCounter.
		/// </summary>
		public bool AlternateSaving()
		{
			alternateSavingEnabled = (alternateSavePath != "" && alternateSavedCount < frameTotal && alternateSavingEnabled);
			return alternateSavingEnabled;
		}

		/// <summary>
		/// Unlike Saving(bool), this neither restarts the run nor raises an event.
		/// </summary>
		public void AlternateSaving(bool value)
		{
			alternateSavingEnabled = value;
			if (!value)
			{
				alternateSavePath = "";
			}
		}

		/// <summary>
		/// Also false once frameIndex reaches frameTotal, which is how the file readers see the end
		/// of their data.
		/// </summary>
		public bool Running()
		{
			return running && FrameIndex() < frameTotal;
		}

		/// <summary>
		/// The counters are reset before the flag changes. When starting, writing the exposure time
		/// back to itself makes camera sources begin an exposure with the current duration.
		/// </summary>
		public void Running(bool value)
		{
			FrameIndex(0);
			running = value;
			if (value)
			{
				ExposureTime(ExposureTime());
			}
			if (runningChanged != null)
			{
				runningChanged(this, null);
			}
		}

		public int FrameIndex()
		{
			return frameIndex;
		}

		public void FrameIndex(int value)
		{
			if (value == 0)
			{
				resetPending = false;
				savedCount = 0;
				rejectedCount = 0;
				alternateSavedCount = 0;
			}
			frameIndex = value;
		}

		public long FrameCounter()
		{
			return frameCounter;
		}

		/// <summary>
		/// Clamp example: with frameTotal 200, a request for 500 stores 200.
		/// </summary>
		public void FrameCounter(long value)
		{
			frameCounter = Math.Min(value, frameTotal);
		}

		public string DisplayName()
		{
			return displayName;
		}

		/// <summary>
		/// At construction the preview does not exist yet, so the name is only stored. Later calls
		/// also retitle the tab.
		/// </summary>
		public void DisplayName(string value)
		{
			displayName = value;
			if (preview != null)
			{
				preview.Text = DisplayName();
			}
		}

		public int BayerMode()
		{
			return bayerMode;
		}

		public void BayerMode(int value)
		{
			bayerMode = value;
		}

		/// <summary>
		/// ASCOM colour sensors report the driver offset and monochrome sensors give -1. INDI reads
		/// the camera. File sources, and any device error, return the cached field.
		/// </summary>
		public short BayerOffsetX()
		{
			short result = bayerOffsetX;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					if (ascomCamera.SensorType != ASCOM.DeviceInterface.SensorType.Monochrome)
					{
						result = ascomCamera.BayerOffsetX;
					}
					else
					{
						result = -1;
					}
					break;
				case CameraStates.Indi:
					result = indiCamera.BayerX;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Only the cached value changes. ASCOM and INDI getters ignore it.
		/// </summary>
		public void BayerOffsetX(short value)
		{
			bayerOffsetX = value;
		}

		public short BayerOffsetY()
		{
			short result = bayerOffsetY;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					if (ascomCamera.SensorType != ASCOM.DeviceInterface.SensorType.Monochrome)
					{
						result = ascomCamera.BayerOffsetY;
					}
					else
					{
						result = -1;
					}
					break;
				case CameraStates.Indi:
					result = indiCamera.BayerY;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public void BayerOffsetY(short value)
		{
			bayerOffsetY = value;
		}

		public double ExposureTime()
		{
			return exposureTime;
		}

		/// <summary>
		/// Stores the value, starts an exposure of that length (ASCOM as a light frame), and
		/// mirrors it into CCD_EXPOSURE. The cached value is set before the device call, so it
		/// survives a swallowed device error. Callers pass ExposureTime() back in to start the next
		/// exposure.
		/// </summary>
		public void ExposureTime(double value)
		{
			try
			{
				exposureTime = value;
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					ascomCamera.StartExposure(value, true);
					break;
				case CameraStates.Indi:
					indiCamera.StartExposure(value);
					break;
				}
				if (MainForm.Driver.GetDevice(indiDeviceId) != null)
				{
					MainForm.Driver.GetDevice(indiDeviceId).SetNumber("CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", ExposureTime());
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Only INDI reads live binning. ASCOM and file sources return the cached binX.
		/// </summary>
		public short BinX()
		{
			try
			{
				if (sourceKind == CameraStates.Indi)
				{
					return indiCamera.BinX;
				}
			}
			catch
			{
			}
			return binX;
		}

		/// <summary>
		/// For ASCOM, the subframe is rewritten after binX changes and before the camera's BinX is
		/// set. For example, NumX 1000 and StartX 100 going to bin 2 become NumX 500 and StartX 50.
		/// The INDI mirror receives the value read back by BinX().
		/// </summary>
		public void BinX(short value)
		{
			try
			{
				binX = value;
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					Width(Width());
					StartX(StartX());
					ascomCamera.BinX = value;
					break;
				case CameraStates.Indi:
					indiCamera.BinX = value;
					break;
				}
				if (MainForm.Driver.GetDevice(indiDeviceId) != null)
				{
					MainForm.Driver.GetDevice(indiDeviceId).SetNumber("CCD_BINNING", "HOR_BIN", BinX());
				}
			}
			catch
			{
			}
		}

		public short BinY()
		{
			try
			{
				if (sourceKind == CameraStates.Indi)
				{
					return indiCamera.BinY;
				}
			}
			catch
			{
			}
			return binY;
		}

		/// <summary>
		/// Same steps as BinX(short) on the vertical axis, updating NumY, StartY and VER_BIN.
		/// </summary>
		public void BinY(short value)
		{
			try
			{
				binY = value;
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					Height(Height());
					StartY(StartY());
					ascomCamera.BinY = value;
					break;
				case CameraStates.Indi:
					indiCamera.BinY = value;
					break;
				}
				if (MainForm.Driver.GetDevice(indiDeviceId) != null)
				{
					MainForm.Driver.GetDevice(indiDeviceId).SetNumber("CCD_BINNING", "VER_BIN", BinY());
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns 1 for file sources or on a device error.
		/// </summary>
		public short MaxBinX()
		{
			short result = 1;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.MaxBinX;
					break;
				case CameraStates.Indi:
					result = indiCamera.MaxBinX;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public short MaxBinY()
		{
			short result = 1;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.MaxBinY;
					break;
				case CameraStates.Indi:
					result = indiCamera.MaxBinY;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Only ASCOM reports gain. INDI and file sources give 0.
		/// </summary>
		public short Gain()
		{
			short result = 0;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.Gain;
					break;
				case CameraStates.Indi:
					result = 0;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Only an ASCOM camera is changed, but the mirrored CCD_GAIN property is updated for every
		/// kind.
		/// </summary>
		public void Gain(short value)
		{
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					ascomCamera.Gain = value;
					break;
				case CameraStates.Indi:
					break;
				}
				if (MainForm.Driver.GetDevice(indiDeviceId) != null)
				{
					MainForm.Driver.GetDevice(indiDeviceId).SetNumber("CCD_GAIN", "CCD_GAIN_VALUE", value);
				}
			}
			catch
			{
			}
		}

		public short GainMax()
		{
			short result = 0;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.GainMax;
					break;
				case CameraStates.Indi:
					result = 0;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public short GainMin()
		{
			short result = 0;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.GainMin;
					break;
				case CameraStates.Indi:
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Device values are returned as the driver reports them. The cached startX is used only
		/// for file sources or on error.
		/// </summary>
		public int StartX()
		{
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					return ascomCamera.StartX;
				case CameraStates.Indi:
					return indiCamera.StartX;
				}
			}
			catch
			{
			}
			return startX;
		}

		/// <summary>
		/// ASCOM receives the value divided by BinX(), e.g. 200 with bin 2 gives 100. INDI receives
		/// it unchanged.
		/// </summary>
		public void StartX(int value)
		{
			try
			{
				startX = value;
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					ascomCamera.StartX = value / BinX();
					break;
				case CameraStates.Indi:
					indiCamera.StartX = value;
					break;
				}
				if (MainForm.Driver.GetDevice(indiDeviceId) != null)
				{
					MainForm.Driver.GetDevice(indiDeviceId).SetNumber("CCD_FRAME", "X", StartX());
				}
			}
			catch
			{
			}
		}

		public int StartY()
		{
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					return ascomCamera.StartY;
				case CameraStates.Indi:
					return indiCamera.StartY;
				}
			}
			catch
			{
			}
			return startY;
		}

		public void StartY(int value)
		{
			try
			{
				startY = value;
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					ascomCamera.StartY = value / BinY();
					break;
				case CameraStates.Indi:
					indiCamera.StartY = value;
					break;
				}
				if (MainForm.Driver.GetDevice(indiDeviceId) != null)
				{
					MainForm.Driver.GetDevice(indiDeviceId).SetNumber("CCD_FRAME", "Y", StartY());
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Devices report their current subframe width directly. The fallback converts the stored
		/// unbinned width, e.g. a SER header width of 640 with bin 1 gives 640.
		/// </summary>
		public int Width()
		{
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					return ascomCamera.NumX;
				case CameraStates.Indi:
					return indiCamera.Width;
				}
			}
			catch
			{
			}
			return width / BinX();
		}

		/// <summary>
		/// Takes sensor pixels and writes value / BinX() to either device, so 2048 at bin 2
		/// requests 1024. The mirror then receives whatever Width() reads back.
		/// </summary>
		public void Width(int value)
		{
			try
			{
				width = value;
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					ascomCamera.NumX = value / BinX();
					break;
				case CameraStates.Indi:
					indiCamera.Width = value / BinX();
					break;
				}
				if (MainForm.Driver.GetDevice(indiDeviceId) != null)
				{
					MainForm.Driver.GetDevice(indiDeviceId).SetNumber("CCD_FRAME", "WIDTH", Width());
				}
			}
			catch
			{
			}
		}

		public int Height()
		{
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					return ascomCamera.NumY;
				case CameraStates.Indi:
					return indiCamera.Height;
				}
			}
			catch
			{
			}
			return height / BinY();
		}

		/// <summary>
		/// Same as Width(int) for the vertical size and the HEIGHT element.
		/// </summary>
		public void Height(int value)
		{
			try
			{
				height = value;
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					ascomCamera.NumY = value / BinY();
					break;
				case CameraStates.Indi:
					indiCamera.Height = value / BinY();
					break;
				}
				if (MainForm.Driver.GetDevice(indiDeviceId) != null)
				{
					MainForm.Driver.GetDevice(indiDeviceId).SetNumber("CCD_FRAME", "HEIGHT", Height());
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Full sensor size from the device. File sources return the cached field, which nothing in
		/// this class sets.
		/// </summary>
		public int FullWidth()
		{
			int result = fullWidth;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.CameraXSize;
					break;
				case CameraStates.Indi:
					result = indiCamera.FullWidth;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public void FullWidth(int value)
		{
			fullWidth = value;
		}

		public int FullHeight()
		{
			int result = fullHeight;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.CameraYSize;
					break;
				case CameraStates.Indi:
					result = indiCamera.FullHeight;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public void FullHeight(int value)
		{
			fullHeight = value;
		}

		/// <summary>
		/// INDI returns the camera name directly. File sources return the name Initialize stored
		/// from the file path.
		/// </summary>
		public string CameraName()
		{
			string result = cameraName;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.Description;
					break;
				case CameraStates.Indi:
					return indiCamera.Name;
				}
			}
			catch
			{
			}
			return result;
		}

		public void CameraName(string value)
		{
			cameraName = value;
		}

		public string SensorName()
		{
			string result = "";
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.SensorName;
					break;
				case CameraStates.Indi:
					result = "";
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public string SensorType()
		{
			string result = "";
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.SensorType.ToString();
					break;
				case CameraStates.Indi:
					result = "";
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Defaults to 0 for file sources. It feeds the range of the CCD_EXPOSURE property.
		/// </summary>
		public double MinExposure()
		{
			double result = 0.0;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.ExposureMin;
					break;
				case CameraStates.Indi:
					result = indiCamera.MinExposure;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public double MaxExposure()
		{
			double result = 0.0;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.ExposureMax;
					break;
				case CameraStates.Indi:
					result = indiCamera.MaxExposure;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public double ExposureStep()
		{
			double result = 0.0;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.ExposureResolution;
					break;
				case CameraStates.Indi:
					result = indiCamera.ExposureStep;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Falls back to the cached maxAdu for file sources or on error.
		/// </summary>
		public double MaxAdu()
		{
			double result = maxAdu;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.MaxADU;
					break;
				case CameraStates.Indi:
					result = indiCamera.MaxADU;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public void MaxAdu(double value)
		{
			maxAdu = value;
		}

		/// <summary>
		/// File readers store the FITS header pixel size here, which file sources then report.
		/// </summary>
		public double PixelSizeX()
		{
			double result = pixelSizeX;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.PixelSizeX;
					break;
				case CameraStates.Indi:
					result = indiCamera.PixelSizeX;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public void PixelSizeX(double value)
		{
			pixelSizeX = value;
		}

		public double PixelSizeY()
		{
			double result = pixelSizeY;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.PixelSizeY;
					break;
				case CameraStates.Indi:
					result = indiCamera.PixelSizeY;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public void PixelSizeY(double value)
		{
			pixelSizeY = value;
		}

		/// <summary>
		/// Defaults to 0 for file sources or on error.
		/// </summary>
		public double Temperature()
		{
			double result = 0.0;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.CCDTemperature;
					break;
				case CameraStates.Indi:
					result = indiCamera.CCDTemperature;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// The device is only asked to change when it can set temperature. The mirror then receives
		/// Temperature(), the current reading, not the requested value.
		/// </summary>
		public void Temperature(double value)
		{
			try
			{
				if (CanSetTemperature())
				{
					switch (sourceKind)
					{
					case CameraStates.Ascom:
						ascomCamera.SetCCDTemperature = value;
						break;
					case CameraStates.Indi:
						indiCamera.CCDTemperature = value;
						break;
					}
				}
				if (MainForm.Driver.GetDevice(indiDeviceId) != null)
				{
					MainForm.Driver.GetDevice(indiDeviceId).SetNumber("CCD_TEMPERATURE", "CCD_TEMPERATURE_VALUE", Temperature());
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// INDI is assumed to support asymmetric binning.
		/// </summary>
		public bool CanAsymmetricBin()
		{
			bool result = false;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.CanAsymmetricBin;
					break;
				case CameraStates.Indi:
					result = true;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public bool CanSetTemperature()
		{
			bool result = false;
			try
			{
				switch (sourceKind)
				{
				case CameraStates.Ascom:
					result = ascomCamera.CanSetCCDTemperature;
					break;
				case CameraStates.Indi:
					result = indiCamera.CanSetCCDTemperature;
					break;
				}
			}
			catch
			{
			}
			return result;
		}

		public double LastMeasure()
		{
			return lastMeasure;
		}

		public void LastMeasure(double value)
		{
			lastMeasure = value;
		}

		public ushort AverageAdu()
		{
			return averageAdu;
		}

		public void AverageAdu(ushort value)
		{
			averageAdu = value;
		}

		/// <summary>
		/// Every constructor stores the tab index and calls Initialize, which dispatches on the
		/// runtime type. The typed overloads only change which overload the compiler picks.
		/// </summary>
		public CaptureSource(object device, int index, string deviceName = "")
		{
			tabIndex = index;
			Initialize(device, deviceName);
		}

		/// <summary>
		/// No device name is passed, so deviceLabel stays empty for ASCOM sources built here.
		/// </summary>
		public CaptureSource(ASCOM.DriverAccess.Camera camera, int index)
		{
			tabIndex = index;
			Initialize(camera);
		}

		public CaptureSource(INDIClient client, int index, string deviceName = "")
		{
			tabIndex = index;
			Initialize(client, deviceName);
		}

		/// <summary>
		/// Initialize sets frameTotal again from the same list.
		/// </summary>
		public CaptureSource(Collection<string> fileList, int index)
		{
			frameTotal = fileList.Count;
			tabIndex = index;
			Initialize(fileList);
		}

		public CaptureSource(string fileName, int index)
		{
			tabIndex = index;
			Initialize(fileName);
		}

		/// <summary>
		/// Must run once per instance: it sets sourceKind, which every accessor reads, starts the
		/// reader and creates the preview.
		/// </summary>
		internal void Initialize(object device, string deviceName = "")
		{
			// A new random key per instance. Collisions between sources are not checked here.
			sessionKey = new Random().Next();
			deviceLabel = deviceName;
			// Generic collection types are named like "Collection`1", so any name starting with
			// "collection" is folded to one case. A string without a .ser extension matches
			// "string" but leaves sourceKind as it was and starts no reader.
			string typeName = device.GetType().Name.ToLower();
			if (typeName.StartsWith("collection"))
			{
				typeName = "collection";
			}
			switch (typeName)
			{
			case "camera":
				sourceKind = CameraStates.Ascom;
				ascomCamera = (ASCOM.DriverAccess.Camera)device;
				instrument = ascomCamera.Name;
				readingThread = new Thread(ReadAscomFrames);
				// int.MaxValue keeps Running() true for a live camera. The subframe is then set to
				// the full sensor.
				frameTotal = int.MaxValue;
				Width(FullWidth());
				Height(FullHeight());
				break;
			case "indiclient":
				sourceKind = CameraStates.Indi;
				// INDI has no reader thread. Frames arrive through ImageReceived into
				// HandleImageReceived.
				indiCamera = new INDICamera(deviceName, (INDIClient)device);
				indiCamera.Connected = true;
				indiCamera.ImageReceived += HandleImageReceived;
				indiCamera.CompessionEnabled = true;
				frameTotal = int.MaxValue;
				break;
			case "collection":
				sourceKind = CameraStates.CaptureMode;
				// The first file names the source, so an empty list throws here.
				CameraName(Path.GetFileName(((Collection<string>)device)[0]));
				frameTotal = ((Collection<string>)device).Count;
				files = (Collection<string>)device;
				readingThread = new Thread(ReadImageFiles);
				break;
			case "string":
				if (Path.GetExtension((string)device).ToLower().StartsWith(".ser"))
				{
					sourceKind = CameraStates.SerVideo;
					CameraName(Path.GetFileName((string)device));
					serFile = new SerFile((string)device);
					serFile.ReadHeader();
					// The header BayerType is split into offsets by bit. Above 15, X takes bit 1
					// and Y takes bit 0 (17 gives X 0, Y 1). From 8 to 15 the bits swap (9 gives X
					// 1, Y 0). Below 8 both offsets become -1.
					if (serFile.Header.BayerType > 15)
					{
						BayerOffsetX((short)((serFile.Header.BayerType & 2) >> 1));
						BayerOffsetY((short)(serFile.Header.BayerType & 1));
					}
					else if (serFile.Header.BayerType > 7)
					{
						BayerOffsetX((short)(serFile.Header.BayerType & 1));
						BayerOffsetY((short)((serFile.Header.BayerType & 2) >> 1));
					}
					else
					{
						BayerOffsetX(-1);
						BayerOffsetY(-1);
					}
					Width(serFile.Header.Width);
					Height(serFile.Header.Height);
					frameTotal = serFile.Header.FrameCount;
					observer = serFile.Header.Observer;
					instrument = serFile.Header.Instrument;
					telescope = serFile.Header.Telescope;
					readingThread = new Thread(ReadSerFrames);
				}
				break;
			}
			// Mode 5 is outside the debayer range 0 to 3, so frames start raw.
			BayerMode(5);
			DisplayName(CameraName());
			// Key for every mirrored INDI property and every mirror write below.
			indiDeviceId = string.Concat(DisplayName(), "@", MainForm.SessionID);
			// Starts the first exposure for camera sources before the reader and preview exist.
			Running(true);
			// The reader can run before preview exists. TryProcessFrame returns false while
			// preview is null or has no handle yet, and the file readers retry until it can draw.
			if (readingThread != null)
			{
				reading = true;
				readingThread.IsBackground = true;
				readingThread.Name = string.Concat(DisplayName(), " reading thread");
				readingThread.Start();
			}
			// Properties are registered before the preview opens, so an INDI client can see the
			// device as soon as the tab appears.
			RegisterIndiProperties();
			preview = new CapturePreviewTab(DisplayName(), tabIndex, this);
			preview.Show();
		}

		/// <summary>
		/// Aligning is turned off first so a running Refresh stops aligning. The reader is then
		/// aborted, and the loop spins until it reports Unstarted, Stopped or Aborted before the
		/// device it reads is disconnected.
		/// </summary>
		public void Dispose()
		{
			preview.Overlay.Aligning = false;
			if (reading)
			{
				reading = false;
				readingThread.Abort();
				while ((readingThread.ThreadState & (System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Aborted)) == 0)
				{
				}
			}
			switch (sourceKind)
			{
			case CameraStates.Ascom:
				ascomCamera.Connected = false;
				ascomCamera.Dispose();
				break;
			case CameraStates.Indi:
				indiCamera.ImageReceived -= HandleImageReceived;
				indiCamera.Connected = false;
				indiCamera.Dispose();
				break;
			case CameraStates.CaptureMode:
				files.Clear();
				files = null;
				break;
			case CameraStates.SerVideo:
				serFile.Dispose();
				break;
			}
			Util.Dispose(sessionKey);
			Util.Update -= HandleFrameTick;
			MainForm.Driver.IsNewNumber -= HandleNewNumber;
			MainForm.Driver.IsNewSwitch -= HandleNewSwitch;
			MainForm.Driver.RemoveDevice(indiDeviceId);
			preview.Dispose();
			GC.Collect();
		}

		/// <summary>
		/// Publishes the standard CCD property vectors with current values and fixed ranges: frame
		/// 0 to 16000, binning 1 to 4, temperature -50 to 50. It then subscribes to client changes,
		/// which come back through HandleNewNumber and HandleNewSwitch.
		/// </summary>
		internal void RegisterIndiProperties()
		{
			INDIClient driver = MainForm.Driver;
			driver.AddDevice(indiDeviceId);
			driver.GetDevice(indiDeviceId).AddNumberVector(new INumberVector(indiDeviceId, "CCD_EXPOSURE", "Exposure", "Main Control", "rw", "", new List<INDINumber>
			{
				new INDINumber("CCD_EXPOSURE_VALUE", "Duration (s)", "%5.2f", MinExposure(), MaxExposure(), ExposureStep(), ExposureTime())
			}));
			driver.GetDevice(indiDeviceId).AddNumberVector(new INumberVector(indiDeviceId, "CCD_GAIN", "Gain", "Main Control", "rw", "", new List<INDINumber>
			{
				new INDINumber("CCD_GAIN_VALUE", "Gain", "%3.0f", GainMin(), GainMax(), 1.0, Gain())
			}));
			driver.GetDevice(indiDeviceId).AddSwitchVector(new ISwitchVector(indiDeviceId, "CCD_ABORT_EXPOSURE", "Expose Abort", "Main Control", "rw", "AtMostOne", new List<INDISwitch>
			{
				new INDISwitch("ABORT", "Abort", false)
			}));
			driver.GetDevice(indiDeviceId).AddNumberVector(new INumberVector(indiDeviceId, "CCD_TEMPERATURE", "Temperature", "Main Control", "rw", "", new List<INDINumber>
			{
				new INDINumber("CCD_TEMPERATURE_VALUE", "Temperature (C)", "%5.2f", -50.0, 50.0, 0.1, Temperature())
			}));
			driver.GetDevice(indiDeviceId).AddNumberVector(new INumberVector(indiDeviceId, "CCD_FRAME", "Frame", "Image Settings", "rw", "", new List<INDINumber>
			{
				new INDINumber("X", "Left", "%4.0f", 0.0, 16000.0, 1.0, StartX()),
				new INDINumber("Y", "Top", "%4.0f", 0.0, 16000.0, 1.0, StartY()),
				new INDINumber("WIDTH", "Width", "%4.0f", 0.0, 16000.0, 1.0, Width()),
				new INDINumber("HEIGHT", "Height", "%4.0f", 0.0, 16000.0, 1.0, Height())
			}));
			driver.GetDevice(indiDeviceId).AddNumberVector(new INumberVector(indiDeviceId, "CCD_BINNING", "Binning", "Image Settings", "rw", "", new List<INDINumber>
			{
				new INDINumber("HOR_BIN", "X", "%2.0f", 1.0, 4.0, 1.0, BinX()),
				new INDINumber("VER_BIN", "Y", "%2.0f", 1.0, 4.0, 1.0, BinY())
			}));
			driver.GetDevice(indiDeviceId).AddSwitchVector(new ISwitchVector(indiDeviceId, "CCD_COMPRESSION", "Image", "Image Settings", "rw", "OneOfMany", new List<INDISwitch>
			{
				new INDISwitch("CCD_COMPRESS", "Compress", false),
				new INDISwitch("CCD_RAW", "Raw", true)
			}));
			// The only switch HandleNewSwitch acts on. On starts saving, Off stops it.
			driver.GetDevice(indiDeviceId).AddSwitchVector(new ISwitchVector(indiDeviceId, "RALVILOR_STREAMING", "Streaming", "Main Control", "rw", "OneOfMany", new List<INDISwitch>
			{
				new INDISwitch("RALVILOR_STREAMING_ON", "On", false),
				new INDISwitch("RALVILOR_STREAMING_OFF", "Off", true)
			}));
			driver.GetDevice(indiDeviceId).AddSwitchVector(new ISwitchVector(indiDeviceId, "CCD_FRAME_TYPE", "Frame Type", "Image Settings", "rw", "OneOfMany", new List<INDISwitch>
			{
				new INDISwitch("FRAME_LIGHT", "Light", true),
				new INDISwitch("FRAME_BIAS", "Bias", false),
				new INDISwitch("FRAME_DARK", "Dark", false),
				new INDISwitch("FRAME_FLAT", "Flat", false)
			}));
			driver.GetDevice(indiDeviceId).AddNumberVector(new INumberVector(indiDeviceId, "CCD_INFO", "CCD Information", "Image Info", "ro", "", new List<INDINumber>
			{
				new INDINumber("CCD_MAX_X", "Resolution x", "%4.0f", 1.0, 16000.0, 0.0, FullWidth()),
				new INDINumber("CCD_MAX_Y", "Resolution y", "%4.0f", 1.0, 16000.0, 0.0, FullHeight()),
				new INDINumber("CCD_PIXEL_SIZE", "Pixel size (um)", "%5.2f", 1.0, 40.0, 0.0, PixelSizeX()),
				new INDINumber("CCD_PIXEL_SIZE_X", "Pixel size X", "%5.2f", 1.0, 40.0, 0.0, PixelSizeX()),
				new INDINumber("CCD_PIXEL_SIZE_Y", "Pixel size Y", "%5.2f", 1.0, 40.0, 0.0, PixelSizeY()),
				new INDINumber("CCD_BITSPERPIXEL", "Bits per pixel", "%3.0f", 8.0, 64.0, 0.0, 32.0)
			}));
			driver.GetDevice(indiDeviceId).AddTextVector(new ITextVector(indiDeviceId, "CCD_CFA", "Bayer Info", "Image Info", "ro", "", new List<INDIText>
			{
				new INDIText("CFA_OFFSET_X", "X Offset", BayerOffsetX().ToString()),
				new INDIText("CFA_OFFSET_Y", "Y Offset", BayerOffsetY().ToString()),
				new INDIText("CFA_TYPE", "Filter", "")
			}));
			// The one-byte blob is a placeholder. PublishFitsBlob replaces it with a full FITS
			// image per frame.
			driver.GetDevice(indiDeviceId).AddBlobVector(new IBlobVector(indiDeviceId, "CCD", "Image Data", "Image Streams", "ro", "", new List<INDIBlob>
			{
				new INDIBlob("CCD1", indiDeviceId + " image data", ".fits", new byte[1], 1)
			}));
			driver.IsNewNumber += new EventHandler<IsNewNumberEventArgs>(HandleNewNumber);
			driver.IsNewSwitch += new EventHandler<IsNewSwitchEventArgs>(HandleNewSwitch);
		}

		/// <summary>
		/// Reads the On element of this source's streaming switch and passes it to Saving(bool),
		/// which also restarts the run.
		/// </summary>
		internal void HandleNewSwitch(object sender, IsNewSwitchEventArgs e)
		{
			INDIClient client = (INDIClient)sender;
			if (e.Vector.Name == "RALVILOR_STREAMING")
			{
				Saving(client.GetDevice(indiDeviceId).GetSwitch("RALVILOR_STREAMING", "RALVILOR_STREAMING_ON").value);
			}
		}

		/// <summary>
		/// Builds an INDICamera view over the mirrored device only to read the new values. Each
		/// setter then pushes them to the real camera and writes the read-back value into the
		/// mirror.
		/// </summary>
		internal void HandleNewNumber(object sender, IsNewNumberEventArgs e)
		{
			INDIClient client = (INDIClient)sender;
			INDICamera camera = new INDICamera(indiDeviceId, client);
			if (e.Vector.Name == "CCD_EXPOSURE")
			{
				ExposureTime(camera.ExposureTime);
			}
			if (e.Vector.Name == "CCD_BINNING")
			{
				BinX(camera.BinX);
				BinY(camera.BinY);
			}
			if (e.Vector.Name == "CCD_FRAME")
			{
				StartX(camera.StartX);
				StartY(camera.StartY);
				Width(camera.Width);
				Height(camera.Height);
			}
			if (e.Vector.Name == "CCD_TEMPERATURE")
			{
				Temperature(camera.CCDTemperature);
			}
		}

		/// <summary>
		/// Does nothing unless the INDI server runs. Otherwise it builds a FITS image in memory
		/// from the current settings and stores its bytes in the CCD1 blob.
		/// </summary>
		internal void PublishFitsBlob(ushort[] frame)
		{
			if (MainForm.IsServerRunning())
			{
				using (FitFile fitFile = new FitFile())
				{
					Header header = new Header();
					header.BayerType = 0;
					header.BayerX = 0;
					header.BayerY = 0;
					header.BinX = BinX();
					header.BinY = BinY();
					header.ExpTime = ExposureTime();
					header.Height = Height();
					header.Width = Width();
					header.Instrument = instrument;
					header.BitsPerPixel = 16;
					header.BytesPerPixel = 2;
					header.MaxADU = int.MaxValue;
					header.Observer = observer;
					header.PixelSizeX = PixelSizeX();
					header.PixelSizeY = PixelSizeY();
					header.StartX = StartX();
					header.StartY = StartY();
					header.Telescope = telescope;
					header.Temperature = Temperature();
					header.FrameCount = 3;
					header.Diameter = aperture;
					header.FocalLenght = focalLength;
					fitFile.WriteHeader(header);
					fitFile.WriteFrame(frame);
					if (MainForm.Driver.GetDevice(indiDeviceId) != null)
					{
						MainForm.Driver.GetDevice(indiDeviceId).SetBlob("CCD", "CCD1", fitFile.ToArray());
					}
					fitFile.Dispose();
				}
			}
		}

		/// <summary>
		/// The handler is detached while a frame is handled, so images arriving meanwhile are not
		/// processed alongside it. It is attached again at the end even after an error.
		/// </summary>
		internal void HandleImageReceived(object sender, ImageReceivedEventArgs e)
		{
			((INDICamera)sender).ImageReceived -= HandleImageReceived;
			try
			{
				// Keeps Running() true for a live camera regardless of how many frames arrive.
				frameTotal = long.MaxValue;
				if (Saving() || Running())
				{
					lastExposureTime = ExposureTime();
					// Only FITS payloads are decoded. A format ending in ".z" opens the stream as
					// compressed.
					if (e.Format.StartsWith(".fi"))
					{
						using (FitFile fitFile = new FitFile(new MemoryStream(e.ImageData), e.Format.EndsWith(".z")))
						{
							fitFile.ReadHeader();
							BayerOffsetX(fitFile.Header.BayerX);
							BayerOffsetY(fitFile.Header.BayerY);
							PixelSizeX(fitFile.Header.PixelSizeX);
							PixelSizeY(fitFile.Header.PixelSizeY);
							// The frame comes binned, while Width and Height take sensor pixels.
							Width(fitFile.Header.Width * BinX());
							Height(fitFile.Header.Height * BinY());
							observer = fitFile.Header.Observer;
							instrument = fitFile.Header.Instrument;
							telescope = fitFile.Header.Telescope;
							focalLength = fitFile.Header.FocalLenght;
							aperture = fitFile.Header.Diameter;
							rawFrame = ApplyDarkFrame(fitFile.ReadIntRGBArray(fitFile.Header.FrameCount), Width(), Height());
							// Debayering runs only for modes 0..3, which map onto BayerType by
							// adding 8. Higher modes keep the raw frame. The same rule applies in
							// every reader below.
							rawFrame = ((BayerMode() < 4) ? Utils.DeBayer(rawFrame, (BayerType)(BayerMode() + 8), Width(), Height()) : rawFrame);
							fitFile.Dispose();
						}
						// Saved, published and counted before drawing. Drawing is tried once,
						// unlike the file readers.
						SaveFrame(rawFrame);
						PublishFitsBlob(rawFrame);
						FrameIndex(FrameIndex() + 1);
						TryProcessFrame(this);
					}
				}
				else
				{
					// Frames arriving while neither saving nor running are dropped.
					rejectedCount = 0;
				}
				// Runs for kept and dropped frames alike, starting the next exposure so capture
				// continues.
				ExposureTime(ExposureTime());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			((INDICamera)sender).ImageReceived += HandleImageReceived;
		}

		/// <summary>
		/// Polls every 50 ms and waits 100 ms more while stopped. Each pass reads the frame at
		/// FrameIndex(), processes it and advances. Exceptions are logged and the loop continues
		/// until Dispose clears reading.
		/// </summary>
		internal void ReadSerFrames()
		{
			resetPending = false;
			FrameIndex(0);
			while (reading)
			{
				Thread.Sleep(50);
				try
				{
					if (Running())
					{
						if (sourceKind == CameraStates.SerVideo)
						{
							rawFrame = ApplyDarkFrame(serFile.ReadIntRGBArray(FrameIndex()), Width(), Height());
							rawFrame = ((BayerMode() < 4) ? Utils.DeBayer(rawFrame, (BayerType)(BayerMode() + 8), Width(), Height()) : rawFrame);
						}
						SaveFrame(rawFrame);
						PublishFitsBlob(rawFrame);
						FrameIndex(FrameIndex() + 1);
						// Spins until the frame is drawn, so each SER frame appears in the preview
						// before the next is read.
						while (!TryProcessFrame(this))
						{
						}
						// Without Running(false), rewinding to 0 would make Running() true again
						// and playback would loop.
						if (FrameIndex() >= frameTotal)
						{
							Running(false);
							FrameIndex(0);
						}
					}
					else
					{
						Thread.Sleep(100);
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
		}

		/// <summary>
		/// Same loop as ReadSerFrames, reading one file per frame. A file with an unlisted
		/// extension leaves rawFrame as the previous frame, which is then saved and counted again.
		/// </summary>
		internal void ReadImageFiles()
		{
			resetPending = false;
			FrameIndex(0);
			while (reading)
			{
				Thread.Sleep(50);
				try
				{
					if (Running())
					{
						string path = files[FrameIndex()];
						switch (Path.GetExtension(path).ToLower())
						{
						case ".jpg":
						case ".png":
						case ".bmp":
						case ".jpeg":
						case ".tiff":
						case ".tif":
							using (ImgFile imgFile = new ImgFile(path))
							{
								imgFile.ReadHeader();
								// Plain images set only the size. Bayer offsets, metadata and
								// exposure keep their earlier values.
								Width(imgFile.Header.Width);
								Height(imgFile.Header.Height);
								rawFrame = ApplyDarkFrame(imgFile.ReadIntRGBArray(), Width(), Height());
								imgFile.Dispose();
							}
							break;
						case ".fitz":
						case ".fit.z":
						case ".fiz":
						case ".fit":
						case ".fits":
						case ".fits.z":
						case ".gz":
						case ".z":
							using (FitFile fitFile = new FitFile(path))
							{
								fitFile.ReadHeader();
								BayerOffsetX(fitFile.Header.BayerX);
								BayerOffsetY(fitFile.Header.BayerY);
								PixelSizeX(fitFile.Header.PixelSizeX);
								PixelSizeY(fitFile.Header.PixelSizeY);
								Width(fitFile.Header.Width);
								Height(fitFile.Header.Height);
								observer = fitFile.Header.Observer;
								instrument = fitFile.Header.Instrument;
								telescope = fitFile.Header.Telescope;
								focalLength = fitFile.Header.FocalLenght;
								aperture = fitFile.Header.Diameter;
								// For file sources this only stores the value and updates the
								// mirror. No device is touched.
								ExposureTime(fitFile.Header.ExpTime);
								rawFrame = ApplyDarkFrame(fitFile.ReadIntRGBArray(fitFile.Header.FrameCount), Width(), Height());
								fitFile.Dispose();
							}
							break;
						}
						rawFrame = ((BayerMode() < 4) ? Utils.DeBayer(rawFrame, (BayerType)(BayerMode() + 8), Width(), Height()) : rawFrame);
						SaveFrame(rawFrame);
						PublishFitsBlob(rawFrame);
						FrameIndex(FrameIndex() + 1);
						while (!TryProcessFrame(this))
						{
						}
						if (FrameIndex() >= frameTotal)
						{
							Running(false);
							FrameIndex(0);
						}
					}
					else
					{
						Thread.Sleep(100);
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
		}

		/// <summary>
		/// Polls every 50 ms while the camera is connected and a run or recording is active. Each
		/// ready image is processed and the next exposure is started. An exception outside the
		/// per-frame block, such as reading Connected, ends the thread.
		/// </summary>
		internal void ReadAscomFrames()
		{
			while (reading)
			{
				Thread.Sleep(50);
				try
				{
					if (ascomCamera.Connected)
					{
						frameTotal = long.MaxValue;
						if (Saving() || Running())
						{
							if (!ascomCamera.ImageReady)
							{
								// The exposure is still running, so the next pass checks again
								// after the 50 ms sleep.
								continue;
							}
							// Dispose may have cleared reading while the image was pending, so the
							// frame is not read.
							if (!reading)
							{
								break;
							}
							try
							{
								rawFrame = ApplyDarkFrame(ConvertToRgb((int[,])ascomCamera.ImageArray), Width(), Height());
								rawFrame = ((BayerMode() < 4) ? Utils.DeBayer(rawFrame, (BayerType)(BayerMode() + 8), Width(), Height()) : rawFrame);
								SaveFrame(rawFrame);
								PublishFitsBlob(rawFrame);
								FrameIndex(FrameIndex() + 1);
								TryProcessFrame(this);
								ExposureTime(ExposureTime());
								lastExposureTime = ExposureTime();
							}
							catch (Exception ex)
							{
								Console.WriteLine(ex.Message);
							}
						}
					}
				}
				catch (Exception)
				{
					break;
				}
			}
		}

		/// <summary>
		/// ImageArray is indexed [x, y], so dimension 0 is the width. Output is row-major with each
		/// value repeated three times. In a 4-wide image, pixel (1, 1) fills indices 15, 16 and 17.
		/// Each index writes its own three slots, so the parallel loop needs no lock.
		/// </summary>
		internal ushort[] ConvertToRgb(int[,] pixels)
		{
			int imageWidth = pixels.GetLength(0);
			int imageHeight = pixels.GetLength(1);
			ushort[] array = new ushort[imageWidth * 3 * imageHeight];
			try
			{
				Parallel.For(0, imageWidth * imageHeight, index =>
				{
					int x = index % imageWidth;
					int y = index / imageWidth;
					array[x * 3 + 0 + y * imageWidth * 3] = (ushort)pixels[x, y];
					array[x * 3 + 1 + y * imageWidth * 3] = (ushort)pixels[x, y];
					array[x * 3 + 2 + y * imageWidth * 3] = (ushort)pixels[x, y];
				});
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
			}
			return array;
		}

		/// <summary>
		/// The dark FITS file is read from disk on every call. Both frames hold three values per
		/// pixel, so widths are multiplied by 3. Subtraction covers the overlapping region only and
		/// clamps at zero: 500 - 120 gives 380, 100 - 120 gives 0. Any error falls through to
		/// returning the unmodified frame.
		/// </summary>
		internal ushort[] ApplyDarkFrame(ushort[] frame, int frameWidth, int frameHeight)
		{
			try
			{
				if (darkFramePath != "")
				{
					frameWidth *= 3;
					ushort[] array = new ushort[frameWidth * frameHeight];
					using (FitFile fitFile = new FitFile(darkFramePath))
					{
						fitFile.ReadHeader();
						int darkWidth = fitFile.Header.Width * 3;
						int darkHeight = fitFile.Header.Height;
						ushort[] dark = fitFile.ReadIntRGBArray(fitFile.Header.FrameCount);
						LastMeasure(Utils.SignalNoiseRatio(frame, dark));
						for (int i = 0; i < Math.Min(frameHeight, darkHeight); i++)
						{
							for (int j = 0; j < Math.Min(frameWidth, darkWidth); j++)
							{
								array[j + i * frameWidth] = (ushort)Math.Max(0, frame[j + i * frameWidth] - dark[j + i * darkWidth]);
							}
						}
					}
					AverageAdu(Utils.AverageADU(array));
					return array;
				}
				LastMeasure(0.0);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
			}
			AverageAdu(Utils.AverageADU(frame));
			return frame;
		}

		/// <summary>
		/// savedCount is incremented before writing, so the first file gets _0001. The path is
		/// rebuilt with "/" so the number can sit between stem and extension.
		/// </summary>
		internal void SaveFrame(ushort[] frame, string suffix = "")
		{
			if (Saving())
			{
				savedCount++;
				string extension = Path.GetExtension(savePath);
				string basePath = Path.GetDirectoryName(savePath) + "/" + Path.GetFileNameWithoutExtension(savePath) + suffix;
				WriteFrameFile(frame, basePath, extension, savedCount);
				frameReady(this, new SizeEventArgs(sessionKey, savedCount));
			}
		}

		/// <summary>
		/// alternateSavedCount is incremented by AlignFrames after this call, so alternate files
		/// start at _0000.
		/// </summary>
		internal void SaveAlternateFrame(ushort[] frame, string suffix = "")
		{
			if (AlternateSaving())
			{
				string extension = Path.GetExtension(alternateSavePath);
				string basePath = Path.GetDirectoryName(alternateSavePath) + "/" + Path.GetFileNameWithoutExtension(alternateSavePath) + suffix;
				WriteFrameFile(frame, basePath, extension, alternateSavedCount);
			}
		}

		/// <summary>
		/// Writes the frame currently shown, with no numeric suffix.
		/// </summary>
		public void SaveCurrentFrame(string fileName)
		{
			string extension = Path.GetExtension(fileName);
			string basePath = Path.GetDirectoryName(fileName) + "/" + Path.GetFileNameWithoutExtension(fileName);
			WriteFrameFile(processedFrame, basePath, extension);
		}

		/// <summary>
		/// Util.Update carries a key, so only the source whose sessionKey matches redraws.
		/// </summary>
		public void HandleFrameTick(object sender, int key)
		{
			if (key == sessionKey)
			{
				TryProcessFrame(sender);
			}
		}

		/// <summary>
		/// Returns true only when the frame was drawn: false while no frame exists, while the
		/// preview has no handle, or on any error. The file readers rely on this to retry.
		/// </summary>
		internal bool TryProcessFrame(object sender)
		{
			try
			{
				if (rawFrame.Length > 1)
				{
					processedFrame = RunPlugins(Utils.StretchHisto(rawFrame), sender);
					if (preview != null && preview.IsHandleCreated)
					{
						// While a star must be picked, the frame is shown before Refresh, because
						// Refresh can block in SelectStar until the user clicks. Otherwise
						// alignment runs first and the aligned frame is shown.
						if ((preview.Overlay.Aligning && !starPicked) || preview.Overlay.manualAlign)
						{
							preview.SetImage(Utils.ReadRGBBitmap(processedFrame, Width(), Height()));
							Refresh();
						}
						else
						{
							Refresh();
							preview.SetImage(Utils.ReadRGBBitmap(processedFrame, Width(), Height()));
						}
						return true;
					}
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Detached while handling, so a selection change made inside does not call back into this
		/// method.
		/// </summary>
		public void OnBayerComboChanged(object sender, EventArgs e)
		{
			((ComboBox)sender).SelectedIndexChanged -= OnBayerComboChanged;
			SetBayerFromCombo(sender, e);
			((ComboBox)sender).SelectedIndexChanged += OnBayerComboChanged;
		}

		/// <summary>
		/// The combo index becomes the Bayer mode: 0 to 3 debayer, anything higher keeps frames
		/// raw.
		/// </summary>
		internal void SetBayerFromCombo(object sender, EventArgs e)
		{
			try
			{
				BayerMode((short)((ComboBox)sender).SelectedIndex);
			}
			catch
			{
			}
		}

		/// <summary>
		/// An index of -1 means no suffix. Otherwise a four-digit suffix is added and the extension
		/// lowercased, so base "C:/x/shot", ".FIT" and index 7 give "C:/x/shot_0007.fit". FITS
		/// extensions go through FitFile and all others through Bitmap.Save. Header fields come
		/// from the source's current settings.
		/// </summary>
		internal void WriteFrameFile(ushort[] frame, string basePath, string extension, int index = -1)
		{
			try
			{
				bool numbered = index >= 0;
				if (!numbered)
				{
					index = 0;
				}
				Header header = new Header
				{
					BayerType = 0,
					BayerX = 0,
					BayerY = 0,
					BinX = BinX(),
					BinY = BinY(),
					DateUTC = DateTime.UtcNow,
					ExpTime = ExposureTime(),
					Height = Height(),
					Width = Width(),
					Instrument = instrument,
					BitsPerPixel = 16,
					BytesPerPixel = 2,
					MaxADU = 65535.0,
					Observer = observer,
					PixelSizeX = PixelSizeX(),
					PixelSizeY = PixelSizeY(),
					ProgramID = Application.ProductName,
					StartX = StartX(),
					StartY = StartY(),
					Telescope = telescope,
					Temperature = Temperature(),
					FrameCount = 3,
					Diameter = aperture,
					FocalLenght = focalLength
				};
				string lowerExtension = extension.ToLower();
				string fileName = basePath + (numbered ? ("_" + index.ToString("D4")) : "") + lowerExtension;
				if (lowerExtension == ".fit" || lowerExtension == ".fiz" || lowerExtension == ".fits" || lowerExtension == ".fitz" || lowerExtension == ".fit.z" || lowerExtension == ".fits.z")
				{
					using (FitFile fitFile = new FitFile(fileName))
					{
						fitFile.WriteHeader(header);
						fitFile.WriteFrame(frame);
						fitFile.Dispose();
						return;
					}
				}
				Utils.ReadRGBBitmap(frame, header.Width, header.Height).Save(fileName);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		/// <summary>
		/// The frame is cloned first, so plugins never change the caller's array. Enabled plugins
		/// run in list order, each receiving the previous output, under a lock on this session's
		/// list. A plugin that throws is logged and skipped, keeping the result from before it.
		/// </summary>
		internal ushort[] RunPlugins(ushort[] frame, object sender)
		{
			ushort[] result = (ushort[])frame.Clone();
			if (Util.PluginsEnabled.Count > 0)
			{
				lock (Util.PluginsEnabled[sessionKey])
				{
					foreach (AlgorForm item in (Collection<AlgorForm>)Util.PluginsEnabled[sessionKey])
					{
						if (item.enabled)
						{
							try
							{
								result = item.Process(result, Width(), Height());
							}
							catch (Exception ex)
							{
								Console.WriteLine(ex.Message);
							}
						}
					}
					return result;
				}
			}
			return result;
		}

		/// <summary>
		/// Blocks the calling thread, polling every 100 ms, until a click sets starPicked. The
		/// search box is searchRegion percent of the smaller dimension: 640x480 at 10 gives 48
		/// pixels around the click. The minimum signal is starMass percent of 65535: 20 gives
		/// 13107. Without magnetic mode the star sits at the click with radius searchSize / 2.
		/// </summary>
		internal bool SelectStar(ref Star star)
		{
			starPicked = false;
			while (!starPicked)
			{
				Thread.Sleep(100);
			}
			int searchSize = (int)(Math.Min(Width(), Height()) * preview.Overlay.searchRegion / 100.0);
			int minSignal = (int)(preview.Overlay.starMass * 65535.0 / 100.0);
			if (preview.Overlay.magneticStar)
			{
				star = Utils.findStar(processedFrame, new Rectangle(selectedX - searchSize / 2, selectedY - searchSize / 2, searchSize, searchSize), minSignal, Width(), Height());
			}
			else
			{
				star = new Star(new Point(selectedX, selectedY), searchSize / 2);
			}
			return true;
		}

		/// <summary>
		/// The first call while aligning picks the reference stars, with a second star only when
		/// scaling or rotation is on. Later calls re-pick in manual mode and, in magnetic mode,
		/// search again around each tracked star's last centre. Errors are logged and leave the
		/// stars unchanged.
		/// </summary>
		internal void UpdateStarTracking()
		{
			try
			{
				if (preview.Overlay.Aligning)
				{
					if (primaryStar == null)
					{
						primaryStar = new Star(new Point(0, 0), 10);
						SelectStar(ref primaryStar);
						if (preview.Overlay.scalingEnabled || preview.Overlay.rotationEnabled)
						{
							secondaryStar = new Star(new Point(0, 0), 10);
							SelectStar(ref secondaryStar);
						}
						if (primaryStar != null)
						{
							primaryStarTracked = primaryStar;
						}
						if (secondaryStar != null)
						{
							secondaryStarTracked = secondaryStar;
						}
					}
					else
					{
						if (preview.Overlay.manualAlign)
						{
							SelectStar(ref primaryStarTracked);
							if (preview.Overlay.scalingEnabled || preview.Overlay.rotationEnabled)
							{
								SelectStar(ref secondaryStarTracked);
							}
						}
						// Same box and threshold formulas as SelectStar.
						int searchSize = (int)(Math.Min(Width(), Height()) * preview.Overlay.searchRegion / 100.0);
						int minSignal = (int)(preview.Overlay.starMass * 65535.0 / 100.0);
						if (primaryStarTracked != null && preview.Overlay.magneticStar)
						{
							primaryStarTracked = Utils.findStar(processedFrame, new Rectangle(primaryStarTracked.Center.X - searchSize / 2, primaryStarTracked.Center.Y - searchSize / 2, searchSize, searchSize), minSignal, Width(), Height());
						}
						if (secondaryStarTracked != null && preview.Overlay.magneticStar)
						{
							secondaryStarTracked = Utils.findStar(processedFrame, new Rectangle(secondaryStarTracked.Center.X - searchSize / 2, secondaryStarTracked.Center.Y - searchSize / 2, searchSize, searchSize), minSignal, Width(), Height());
						}
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		/// <summary>
		/// Refreshing means aligning the processed frame in place before it is drawn.
		/// </summary>
		public void Refresh()
		{
			AlignFrames();
		}

		/// <summary>
		/// Aligns once per new frame: FrameIndex 3 with alternateSavedCount 2 runs once and raises
		/// the count to 3, so later ticks for the same frame skip it. The shift is the reference
		/// centre minus the tracked one: reference (100, 80) and tracked (103, 78) shift by (-3,
		/// 2). Aligning stops after frameTotal aligned frames.
		/// </summary>
		internal void AlignFrames()
		{
			if (preview.Overlay.Aligning && alternateSavedCount < FrameIndex())
			{
				UpdateStarTracking();
				if (preview.Overlay.scalingEnabled || preview.Overlay.rotationEnabled)
				{
					// Scaling and rotation need both reference stars. Without them the frame is
					// neither aligned, saved nor counted.
					if (primaryStar == null || secondaryStar == null)
					{
						return;
					}
					if (preview.Overlay.scalingEnabled && !preview.Overlay.rotationEnabled)
					{
						processedFrame = Utils.Traslate(processedFrame, Width(), Height(), new Size(primaryStar.Center.X - primaryStarTracked.Center.X, primaryStar.Center.Y - primaryStarTracked.Center.Y));
						double scale = Utils.ScaleFactor(primaryStarTracked.Center, secondaryStarTracked.Center, primaryStar.Center, secondaryStar.Center);
						processedFrame = Utils.Scale(processedFrame, Width(), Height(), scale);
					}
					else if (preview.Overlay.scalingEnabled && preview.Overlay.rotationEnabled)
					{
						double scale = Utils.ScaleFactor(primaryStarTracked.Center, secondaryStarTracked.Center, primaryStar.Center, secondaryStar.Center);
						processedFrame = Utils.Scale(processedFrame, Width(), Height(), scale);
						processedFrame = Utils.Rotate(processedFrame, primaryStarTracked.Center, secondaryStarTracked.Center, primaryStar.Center, secondaryStar.Center, Width(), Height(), scale);
					}
					else
					{
						processedFrame = Utils.Rotate(processedFrame, primaryStarTracked.Center, secondaryStarTracked.Center, primaryStar.Center, secondaryStar.Center, Width(), Height(), 1.0);
					}
				}
				else
				{
					// Translation needs only the primary star. Without it the frame is skipped as
					// above.
					if (primaryStar == null)
					{
						return;
					}
					processedFrame = Utils.Traslate(processedFrame, Width(), Height(), new Size(primaryStar.Center.X - primaryStarTracked.Center.X, primaryStar.Center.Y - primaryStarTracked.Center.Y));
				}
				SaveAlternateFrame(processedFrame);
				alternateSavedCount++;
				if (alternateSavedCount >= frameTotal)
				{
					preview.Overlay.Aligning = false;
				}
			}
		}
	}
}

using System;

namespace AstroFiles {
	/// <summary>
	/// Member values are not contiguous (0, 8 to 11, 16 to 19), so casting an arbitrary integer to
	/// BayerType can give a value with no named member; Header stores the pattern as a plain Int32,
	/// and nothing here converts between the two.
	/// </summary>
	public enum BayerType {
		MONO = 0,
		RGGB = 8,
		GRBG = 9,
		GBRG = 10,
		BGGR = 11,
		CYYM = 16,
		YCMY = 17,
		YMCY = 18,
		MYYC = 19
	}

	/// <summary>
	/// A struct, so a Header is copied on assignment and when passed by value, and setting a
	/// property on a copy leaves the original unchanged; default(Header) holds zeros, null strings
	/// and DateTime.MinValue.
	/// </summary>
	public struct Header {
		private Int16 binX, binY;
		private Int16 bayerX, bayerY;
		private Int32 sensorID;
		private Int32 bayerType;
		private Int32 frameCount;
		private Int32 startX, startY;
		private Int32 width, height;
		private Int32 bitsPerPixel;
		/// <summary>
		/// Kept apart from bitsPerPixel, and no setter keeps the two consistent: 12 bits with
		/// either 2 bytes or 1 byte is accepted.
		/// </summary>
		private Int32 bytesPerPixel;
		/// <summary>
		/// An integer rather than a bool; any value is accepted, and nothing here defines which
		/// values mean little-endian.
		/// </summary>
		private Int32 littleEndian;
		private Double expTime;
		private Double maxadu;
		private Double pixelSizeX, pixelSizeY;
		private Double temperature;
		private Double focalLenght;
		private Double diameter;
		private String observer;
		private String instrument;
		private String telescope;
		private String programID;
		/// <summary>
		/// The setter stores the value as given, without converting or checking DateTime.Kind.
		/// </summary>
		private DateTime dateUTC;

		public Int16 BinX { get { return binX; } set { binX = value; } }
		public Int16 BinY { get { return binY; } set { binY = value; } }
		public Int16 BayerX { get { return bayerX; } set { bayerX = value; } }
		public Int16 BayerY { get { return bayerY; } set { bayerY = value; } }
		public Int32 SensorID { get { return sensorID; } set { sensorID = value; } }
		public Int32 BayerType { get { return bayerType; } set { bayerType = value; } }
		public Int32 FrameCount { get { return frameCount; } set { frameCount = value; } }
		public Int32 StartX { get { return startX; } set { startX = value; } }
		public Int32 StartY { get { return startY; } set { startY = value; } }
		/// <summary>
		/// No setter validates, so zero or negative dimensions are kept as set.
		/// </summary>
		public Int32 Width { get { return width; } set { width = value; } }
		public Int32 Height { get { return height; } set { height = value; } }
		public Int32 BitsPerPixel { get { return bitsPerPixel; } set { bitsPerPixel = value; } }
		public Int32 BytesPerPixel { get { return bytesPerPixel; } set { bytesPerPixel = value; } }
		public Int32 LittleEndian { get { return littleEndian; } set { littleEndian = value; } }
		public Double ExpTime { get { return expTime; } set { expTime = value; } }
		public Double MaxADU { get { return maxadu; } set { maxadu = value; } }
		public Double PixelSizeX { get { return pixelSizeX; } set { pixelSizeX = value; } }
		public Double PixelSizeY { get { return pixelSizeY; } set { pixelSizeY = value; } }
		public Double Temperature { get { return temperature; } set { temperature = value; } }
		public Double FocalLenght { get { return focalLenght; } set { focalLenght = value; } }
		public Double Diameter { get { return diameter; } set { diameter = value; } }
		public String Observer { get { return observer; } set { observer = value; } }
		public String Instrument { get { return instrument; } set { instrument = value; } }
		public String Telescope { get { return telescope; } set { telescope = value; } }
		public String ProgramID { get { return programID; } set { programID = value; } }
		public DateTime DateUTC { get { return dateUTC; } set { dateUTC = value; } }
	}
}

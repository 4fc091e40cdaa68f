using System.Drawing;

namespace CameraCapture
{
	/// <summary>
	/// The program's icons and splash picture. The art is not part of these sources, so each member
	/// returns a blank placeholder of the size its caller shows.
	/// </summary>
	internal static class IconResources
	{
		public static Image SaveIcon { get { return Blank(16, 16); } }

		public static Image PlayIcon { get { return Blank(16, 16); } }

		public static Image AlignIcon { get { return Blank(16, 16); } }

		public static Image CloseIcon { get { return Blank(16, 16); } }

		public static Image bk() { return Blank(16, 16); }

		public static Image L() { return Blank(16, 16); }

		public static Image Cz() { return Blank(16, 16); }

		public static Image aI() { return Blank(16, 16); }

		public static Image CZ() { return Blank(16, 16); }

		public static Image BN() { return Blank(16, 16); }

		public static Icon Br() { return Icon.FromHandle(((Bitmap)Blank(32, 32)).GetHicon()); }

		public static Image BP() { return Blank(480, 320); }

		private static Image Blank(int width, int height)
		{
			return new Bitmap(width, height);
		}
	}
}

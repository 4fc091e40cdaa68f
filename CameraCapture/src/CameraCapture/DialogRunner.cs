/*
 * Shows a file dialog and keeps its result for another thread.
 */
using System.Windows.Forms;

namespace CameraCapture
{
	internal class DialogRunner
	{
		public DialogResult Result;
		public FileDialog Dialog;

		public void Show()
		{
			Result = Dialog.ShowDialog();
		}
	}
}

/*
 * Builds a fixed-size About window in code: a label with the running assembly's name and version,
 * and an OK button whose click only closes the window.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace CameraCapture
{
	/// <summary>
	/// The About box: the product name and version, and a button that closes it.
	/// </summary>
	internal class HelpForm : Form
	{
		public Label VersionLabel = new Label();

		public HelpForm()
		{
			Text = "About";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			VersionLabel.Location = new Point(5, 5);
			VersionLabel.Size = new Size(240, 18);
			VersionLabel.Text = Assembly.GetExecutingAssembly().GetName().Name + " Version " + Assembly.GetExecutingAssembly().GetName().Version;
			Controls.Add(VersionLabel);
			Button okButton = new Button();
			okButton.Location = new Point(5, 26);
			okButton.Size = new Size(90, 23);
			okButton.Text = "OK";
			okButton.Click += delegate (object sender, EventArgs e)
			{
				Close();
			};
			Controls.Add(okButton);
			ClientSize = new Size(250, 52);
		}
	}
}

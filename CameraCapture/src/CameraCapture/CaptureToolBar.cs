/*
 * Gives one capture source a toolbar row with a duration box and buttons to start or stop saving,
 * toggle preview and ask for disconnection. Button clicks change the source directly. The source's
 * running-change and frame-ready events come back through OnSessionChanged and OnFrameCaptured,
 * which run UI updates on the toolbar's thread to refresh button text and the box. The box shows
 * the FrameCounter value, and during saving the count still to go.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CameraCapture
{
	internal class CaptureToolBar : ToolBar
	{
		private int barIndex;
		private CaptureSource source;
		public int SessionId;

		public event EventHandler DisconnectRequested;

		private TextBox durationBox = new TextBox();
		private Button captureButton = new Button();
		private Button previewButton = new Button();

		public CaptureToolBar(CaptureSource captureSource, int index)
		{
			Initialize(captureSource, index);
		}

		internal void Initialize(CaptureSource captureSource, int index)
		{
			source = captureSource;
			// Subscribed here, so a preview start or stop from any caller updates the button text.
			source.AddRunningChangedHandler(new EventHandler<EventArgs>(OnSessionChanged));
			SessionId = source.sessionKey;
			// left advances past each control: label at 5, box at 105, capture button at 185,
			// preview button at 345, disconnect button at 505.
			int left = 5;
			Name = source.sessionKey.ToString();
			Text = source.DisplayName();
			Label durationLabel = new Label();
			durationLabel.Size = new Size(95, 18);
			durationLabel.Location = new Point(left, 10);
			durationLabel.Text = "Capture duration: ";
			Controls.Add(durationLabel);
			left += 100;
			durationBox.BorderStyle = BorderStyle.FixedSingle;
			durationBox.Text = source.FrameCounter().ToString();
			durationBox.Name = source.DisplayName();
			durationBox.Size = new Size(75, 23);
			durationBox.Location = new Point(left, 8);
			Controls.Add(durationBox);
			left += 80;
			captureButton.Text = "Begin Capture";
			captureButton.Name = source.DisplayName();
			captureButton.FlatStyle = FlatStyle.Flat;
			captureButton.Click += OnCaptureClick;
			barIndex = index;
			captureButton.Size = new Size(155, 23);
			captureButton.Location = new Point(left, 6);
			Controls.Add(captureButton);
			left += 160;
			previewButton.Text = "Start Preview";
			previewButton.Name = source.DisplayName();
			previewButton.FlatStyle = FlatStyle.Flat;
			previewButton.Click += OnPreviewClick;
			previewButton.Size = new Size(155, 23);
			previewButton.Location = new Point(left, 6);
			Controls.Add(previewButton);
			left += 160;
			Button disconnectButton = new Button();
			disconnectButton.Text = "Disconnect this stream";
			disconnectButton.Name = source.DisplayName();
			disconnectButton.FlatStyle = FlatStyle.Flat;
			disconnectButton.Click += OnDisconnectClick;
			disconnectButton.Size = new Size(155, 23);
			disconnectButton.Location = new Point(left, 6);
			Controls.Add(disconnectButton);
		}

		public void OnSessionChanged(object sender, EventArgs e)
		{
			if (IsHandleCreated)
			{
				Invoke((MethodInvoker)UpdatePreviewState);
			}
		}

		/// <summary>
		/// Runs for each frame the source reports once saving has been started; skipped before the
		/// handle exists.
		/// </summary>
		internal void OnFrameCaptured(object sender, SizeEventArgs e)
		{
			if (IsHandleCreated)
			{
				Invoke((MethodInvoker)UpdateCaptureState);
			}
		}

		/// <summary>
		/// Parses the box into a non-negative count and stores it with FrameCounter. Text that is
		/// not a number, or is negative, becomes 0, so "abc" and "-5" both give 0 while "30" gives
		/// 30. The box is then rewritten with the value the source reports back. Any exception is
		/// only written to the console.
		/// </summary>
		internal void ApplyDuration()
		{
			try
			{
				int duration;
				if (!int.TryParse(durationBox.Text, out duration))
				{
					duration = 0;
				}
				else if (duration < 0)
				{
					duration = 0;
				}
				source.FrameCounter(duration);
				durationBox.Text = source.FrameCounter().ToString();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		/// <summary>
		/// One button both starts and stops saving. A zero count or a save already running stops
		/// it. Otherwise a file is asked for: on OK the path is stored, saving starts and frame
		/// reports are subscribed, and on cancel saving is set to false.
		/// </summary>
		private void OnCaptureClick(object sender, EventArgs e)
		{
			ApplyDuration();
			if (source.FrameCounter() == 0L || source.Saving())
			{
				source.Saving(false);
				captureButton.Text = "Begin Capture";
				return;
			}
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = "FIT files|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz|Pictures|*.tif;*.tiff;*.bmp;*.jpeg;*.jpg;*.png|Any compatible file|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz;*.tif;*.tiff;*.bmp;*.jpeg;*.jpg;*.png";
			if (Program.ShowDialogOnSta(dialog) == DialogResult.OK)
			{
				source.savePath = dialog.FileName;
				source.Saving(true);
				// A capture started again keeps one handler.
				source.RemoveFrameReadyHandler(new EventHandler<SizeEventArgs>(OnFrameCaptured));
				source.AddFrameReadyHandler(new EventHandler<SizeEventArgs>(OnFrameCaptured));
				captureButton.Text = "Stop Capture";
				return;
			}
			source.Saving(false);
			captureButton.Text = "Begin Capture";
		}

		private void OnPreviewClick(object sender, EventArgs e)
		{
			// Flips Running; the button label changes later through OnSessionChanged.
			source.Running(!source.Running());
		}

		/// <summary>
		/// Raises DisconnectRequested with null data and does nothing else.
		/// </summary>
		private void OnDisconnectClick(object sender, EventArgs e)
		{
			if (DisconnectRequested != null)
			{
				DisconnectRequested(this, null);
			}
		}

		private void UpdatePreviewState()
		{
			previewButton.Text = source.Running() ? "Stop Preview" : "Start Preview";
			// The duration box is locked while saving.
			durationBox.Enabled = !source.Saving();
		}

		private void UpdateCaptureState()
		{
			durationBox.Enabled = !source.Saving();
			if (!source.Saving())
			{
				captureButton.Text = "Begin Capture";
			}
			// Shows the frames still to save: with a count of 30 and 12 saved, the box reads 18.
			durationBox.Text = (source.FrameCounter() - source.savedCount).ToString();
		}
	}
}

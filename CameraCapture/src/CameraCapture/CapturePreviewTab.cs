/*
 * Shows one capture source's frames in a tab page, with a menu of save and processing actions, an
 * alignment overlay and a status bar of readouts. Frames arrive through SetImage, which keeps a
 * copy. RefreshImage then has DrawImage run on the UI thread, where a marked-up clone is shown
 * with the star search boxes and any drag selection. Mouse handlers on the preview pick a guide
 * star while the overlay is aligning. Otherwise they track a drag selection and forward events to
 * PluginsPack.Util with the source's sessionKey. Layout is redone on resize and when the advanced
 * settings button toggles the stats panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CameraCapture
{
	internal class CapturePreviewTab : TabPage
	{
		/// <summary>
		/// Cursor built for the search box size held in crosshairSize; it is reused while that size
		/// stays the same.
		/// </summary>
		private Cursor crosshairCursor;
		private int crosshairSize;
		public AlignmentForm Overlay;
		/// <summary>
		/// Last frame passed to SetImage, without markers; preview.Image holds the marked clone
		/// that is shown.
		/// </summary>
		private Bitmap image;
		public CameraControlPanel StatsPanel;
		private CaptureSource source;
		/// <summary>
		/// False until DrawImage has run once. Until then each relayout repaints the gray
		/// placeholder, and the first draw stops Running.
		/// </summary>
		private bool hasImage;
		private int pageIndex;
		/// <summary>
		/// Drag selection in preview pixels. Width and height are measured from the start point, so
		/// they go negative when the pointer moves up or left of it.
		/// </summary>
		private int selectionStartX;
		private int selectionStartY;
		private int selectionWidth;
		private int selectionHeight;
		/// <summary>
		/// True from a left press on a loaded image until the matching release; DrawImage draws the
		/// selection only while it is set.
		/// </summary>
		private bool selecting;

		public event EventHandler CloseRequested;

		private Label positionLabel = new Label();
		private Label aduLabel = new Label();
		private Label pixelLabel = new Label();
		private Label snrLabel = new Label();
		private StatusBar statusBar = new StatusBar();
		private MenuStrip menu = new MenuStrip();
		private Panel scrollPanel = new Panel();
		private PictureBox preview = new PictureBox();
		/// <summary>
		/// Starts true, so the stats panel sits below the client area until advanced settings is
		/// first clicked.
		/// </summary>
		private bool controlsHidden = true;

		/// <summary>
		/// Builds a red crosshair cursor whose side matches the search box DrawImage draws: the
		/// smaller image side times Overlay.searchRegion percent. For an 800 by 1000 image and a
		/// searchRegion of 10, size is 80, gap 26 and the half-size 40. That gives an 81 by 81
		/// bitmap with arms running 14 pixels in from each edge, stopping 26 pixels from the
		/// centre, and a circle of radius 26. With no image the default cursor is returned.
		/// </summary>
		private Cursor CrosshairCursor
		{
			get
			{
				if (preview.Image == null)
				{
					return Cursors.Default;
				}
				int size = (int)(Math.Min(preview.Image.Width, preview.Image.Height) * Overlay.searchRegion / 100d);
				// The cursor built for this size is kept, so moving the mouse makes no new one.
				if (crosshairCursor != null && crosshairSize == size)
				{
					return crosshairCursor;
				}
				try
				{
					int gap = size / 3;
					crosshairSize = size;
					// gap was taken from the full size, so each arm covers the outer third of its
					// half.
					size /= 2;
					Bitmap bitmap = new Bitmap(size * 2 + 1, size * 2 + 1);
					// Every pixel is made transparent first, so only the drawn strokes show in the
					// cursor.
					for (int x = 0; x < bitmap.Width; x++)
					{
						for (int y = 0; y < bitmap.Height; y++)
						{
							bitmap.SetPixel(x, y, Color.Transparent);
						}
					}
					Graphics graphics = Graphics.FromImage(bitmap);
					Pen pen = new Pen(Color.Red);
					graphics.DrawLine(pen, size, 0, size, size - gap);
					graphics.DrawLine(pen, size, size + gap, size, size * 2);
					graphics.DrawLine(pen, 0, size, size - gap, size);
					graphics.DrawLine(pen, size + gap, size, size * 2, size);
					graphics.DrawEllipse(pen, size - gap, size - gap, gap * 2, gap * 2);
					pen.Dispose();
					graphics.Dispose();
					crosshairCursor = new Cursor(bitmap.GetHicon());
					bitmap.Dispose();
				}
				catch (Exception ex)
				{
					// On failure the message goes to the console and the field's current value is
					// returned.
					Console.WriteLine(ex.Message);
				}
				return crosshairCursor;
			}
		}

		public CapturePreviewTab(string title, int index, CaptureSource captureSource = null)
		{
			Initialize(title, index, captureSource);
		}

		/// <summary>
		/// Builds the tab's controls in this order: stats panel and mouse handlers when a source is
		/// given, the menu, the scroll panel holding the preview, the overlay, then the status bar
		/// readouts. The preview mouse handlers read source, so they are attached only when one is
		/// given.
		/// </summary>
		internal void Initialize(string title, int index, CaptureSource captureSource)
		{
			source = captureSource;
			Text = title;
			preview.SizeMode = PictureBoxSizeMode.AutoSize;
			int sessionKey = -1;
			if (source != null)
			{
				StatsPanel = new CameraControlPanel(source);
				// (0, 600) is only a starting point; UpdateLayout moves the panel once the tab is
				// resized.
				StatsPanel.Location = new Point(0, 600);
				Controls.Add(StatsPanel);
				sessionKey = source.sessionKey;
				preview.MouseDown += OnPreviewMouseDown;
				preview.MouseMove += OnPreviewMouseMove;
				preview.MouseUp += OnPreviewMouseUp;
				preview.MouseMove += OnMouseMoveCursor;
				preview.MouseHover += OnPreviewHover;
				preview.MouseLeave += OnPreviewLeave;
			}
			menu.Parent = this;
			pageIndex = index;
			menu.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
			ToolStripMenuItem actions = new ToolStripMenuItem("Actions");
			// All three save items call SaveCurrentFrame with the chosen name; only the dialog
			// filter differs.
			actions.DropDownItems.Add("Save FIT file", IconResources.SaveIcon, OnSaveFitClick);
			actions.DropDownItems.Add("Save Bitmap file", IconResources.SaveIcon, OnSaveBitmapClick);
			actions.DropDownItems.Add("Save Picture file", IconResources.SaveIcon, OnSavePictureClick);
			// Processing and frame alignment are offered only for CaptureMode and SerVideo
			// sources.
			if (source != null && (source.sourceKind == CameraStates.CaptureMode || source.sourceKind == CameraStates.SerVideo))
			{
				actions.DropDownItems.Add(new ToolStripSeparator());
				actions.DropDownItems.Add("Start processing", IconResources.PlayIcon, OnStartProcessingClick);
				actions.DropDownItems.Add("Align Frames", IconResources.AlignIcon, OnAlignFramesClick);
			}
			actions.DropDownItems.Add(new ToolStripSeparator());
			actions.DropDownItems.Add("Close", IconResources.CloseIcon, OnCloseClick);
			menu.Items.Add(actions);
			// Plugin menus come from PluginsPack.Util, keyed by sessionKey, or by -1 when there is
			// no source.
			menu.Items.AddRange(PluginsPack.Util.GetMenuItems(this, sessionKey));
			if (source != null)
			{
				// Each PluginsPack.Util Update tick is passed to the source's HandleFrameTick.
				PluginsPack.Util.Update += source.HandleFrameTick;
			}
			// Indi and Ascom sources lose the plugin Process menu; every other tab, including one
			// without a source, loses Control. Only the first match is removed, and the loop stops
			// at once because the collection has just changed.
			if (source != null && (source.sourceKind == CameraStates.Indi || source.sourceKind == CameraStates.Ascom))
			{
				foreach (ToolStripItem item in menu.Items)
				{
					if (item.Text == "Process")
					{
						menu.Items.Remove(item);
						break;
					}
				}
			}
			else
			{
				foreach (ToolStripItem item in menu.Items)
				{
					if (item.Text == "Control")
					{
						menu.Items.Remove(item);
						break;
					}
				}
			}
			Controls.Add(menu);
			Resize += OnResized;
			// Placeholder sized to the tab less the status bar and menu, painted dark gray until
			// the first frame arrives.
			preview.Image = new Bitmap(Width, Height - statusBar.Height - menu.Height);
			using (Graphics graphics = Graphics.FromImage(preview.Image))
			{
				graphics.FillRectangle(Brushes.DarkGray, 0, 0, preview.Width, preview.Height);
			}
			scrollPanel.Controls.Add(preview);
			scrollPanel.AutoScroll = true;
			Controls.Add(scrollPanel);
			// The alignment overlay works on a source, so a tab without one has none.
			if (source != null)
			{
				Overlay = new AlignmentForm(source);
				Overlay.Aligning = false;
				Controls.Add(Overlay);
			}
			// Status bar row: advanced button at x 5, S/N label at 130 and ADU label at 235. The
			// pixel and position labels are placed by UpdateLayout.
			positionLabel.BorderStyle = BorderStyle.FixedSingle;
			positionLabel.Size = new Size(100, 18);
			statusBar.Controls.Add(positionLabel);

			Button advancedButton = new Button();
			advancedButton.FlatStyle = FlatStyle.Flat;
			advancedButton.Text = "Advanced settings";
			advancedButton.Click += OnAdvancedSettingsClick;
			advancedButton.Location = new Point(5, 2);
			advancedButton.Size = new Size(120, 18);
			statusBar.Controls.Add(advancedButton);
			snrLabel.BorderStyle = BorderStyle.FixedSingle;
			snrLabel.Size = new Size(100, 18);
			snrLabel.Location = new Point(130, 2);
			// Without a source both readouts start at zero.
			snrLabel.Text = "S/N Ratio: " + (source != null ? source.LastMeasure() : 0).ToString("0.00");
			statusBar.Controls.Add(snrLabel);
			aduLabel.BorderStyle = BorderStyle.FixedSingle;
			aduLabel.Size = new Size(120, 18);
			aduLabel.Location = new Point(235, 2);
			aduLabel.Text = "Average ADU: " + (source != null ? source.AverageAdu() : 0).ToString();
			statusBar.Controls.Add(aduLabel);
			pixelLabel.BorderStyle = BorderStyle.FixedSingle;
			pixelLabel.Size = new Size(180, 18);
			statusBar.Controls.Add(pixelLabel);
			statusBar.SizingGrip = false;
			Controls.Add(statusBar);
		}

		public void SetImage(Bitmap bitmap)
		{
			// The bitmap is copied, so the caller may dispose or reuse its bitmap after this call. The
			// copy has 32 bits per pixel, since libgdiplus paints 24-bit bitmaps blank. The copy it
			// replaces is released once the new one is drawn.
			Bitmap previous = image;
			image = new Bitmap(bitmap);
			RefreshImage();
			if (previous != null)
			{
				previous.Dispose();
			}
		}

		internal void RefreshImage()
		{
			// The tab control's Invoke marshals the call to the UI thread and blocks until the draw
			// finishes. The tab's own Invoke runs it on the calling thread under Mono while the tab's
			// handle is still being created. It is skipped until the tab's handle exists.
			if (IsHandleCreated)
			{
				Parent.Invoke((MethodInvoker)DrawImage);
			}
		}

		private void OnStartProcessingClick(object sender, EventArgs e)
		{
			source.Running(true);
		}

		/// <summary>
		/// The relayout runs on the UI thread through Invoke and is skipped before the handle
		/// exists.
		/// </summary>
		private void OnResized(object sender, EventArgs e)
		{
			if (IsHandleCreated)
			{
				Invoke((MethodInvoker)UpdateLayout);
			}
		}

		/// <summary>
		/// Shows and raises the alignment overlay on the UI thread. The Click handler is detached
		/// while it runs, so a nested click cannot re-enter it.
		/// </summary>
		internal void OnAlignFramesClick(object sender, EventArgs e)
		{
			((ToolStripMenuItem)sender).Click -= OnAlignFramesClick;
			if (IsHandleCreated)
			{
				Invoke((MethodInvoker)ShowOverlay);
			}
			((ToolStripMenuItem)sender).Click += OnAlignFramesClick;
		}

		/// <summary>
		/// Shows the crosshair while the overlay is aligning and no star has been picked yet,
		/// otherwise the default cursor. The handler is detached during the body, as in the other
		/// preview handlers.
		/// </summary>
		internal void OnMouseMoveCursor(object sender, MouseEventArgs e)
		{
			((Control)sender).MouseMove -= OnMouseMoveCursor;
			if (!source.starPicked && Overlay.Aligning)
			{
				Cursor = CrosshairCursor;
			}
			else
			{
				Cursor = Cursors.Default;
			}
			((Control)sender).MouseMove += OnMouseMoveCursor;
		}

		/// <summary>
		/// Restores the default cursor and forwards the leave to the plugins for this session.
		/// </summary>
		internal void OnPreviewLeave(object sender, EventArgs e)
		{
			((Control)sender).MouseLeave -= OnPreviewLeave;
			Cursor = Cursors.Default;
			PluginsPack.Util.OnPreviewMouseLeave(source.sessionKey, e);
			((Control)sender).MouseLeave += OnPreviewLeave;
		}

		/// <summary>
		/// In star-picking mode (overlay aligning, no star picked) presses do nothing here, and the
		/// star is taken on release. Otherwise a left press on a loaded image starts a selection at
		/// the pointer, and every press goes to the plugins.
		/// </summary>
		internal void OnPreviewMouseDown(object sender, MouseEventArgs e)
		{
			((Control)sender).MouseDown -= OnPreviewMouseDown;
			if (source.starPicked || !Overlay.Aligning)
			{
				if (e.Button == MouseButtons.Left && image != null)
				{
					selecting = true;
					selectionStartX = e.X;
					selectionStartY = e.Y;
				}
				PluginsPack.Util.OnPreviewMouseDown(source.sessionKey, e);
			}
			((Control)sender).MouseDown += OnPreviewMouseDown;
		}

		/// <summary>
		/// A release in star-picking mode stores the pointer as the source's selected point and
		/// sets starPicked, so later events take the selection path. Otherwise a running selection
		/// ends: selecting is cleared before the redraw, so the yellow box disappears while the
		/// final width and height stay in the fields.
		/// </summary>
		internal void OnPreviewMouseUp(object sender, MouseEventArgs e)
		{
			((Control)sender).MouseUp -= OnPreviewMouseUp;
			if (!source.starPicked && Overlay.Aligning)
			{
				source.selectedX = e.X;
				source.selectedY = e.Y;
				source.starPicked = true;
			}
			else
			{
				if (selecting && image != null)
				{
					selecting = false;
					// The end point is capped at the source's width and height. From a start of
					// 100 with the pointer at 250 on a source 200 wide, the width is 100.
					selectionWidth = Math.Min(e.X, source.Width()) - selectionStartX;
					selectionHeight = Math.Min(e.Y, source.Height()) - selectionStartY;
					RefreshImage();
				}
				PluginsPack.Util.OnPreviewMouseUp(source.sessionKey, e);
			}
			((Control)sender).MouseUp += OnPreviewMouseUp;
		}

		/// <summary>
		/// Outside star picking, a drag resizes the selection and redraws, and the move goes to the
		/// plugins. The position and pixel readouts update in every mode once an image exists.
		/// </summary>
		internal void OnPreviewMouseMove(object sender, MouseEventArgs e)
		{
			((Control)sender).MouseMove -= OnPreviewMouseMove;
			if (source.starPicked || !Overlay.Aligning)
			{
				if (selecting && image != null)
				{
					selectionWidth = Math.Min(e.X, source.Width()) - selectionStartX;
					selectionHeight = Math.Min(e.Y, source.Height()) - selectionStartY;
					RefreshImage();
				}
				PluginsPack.Util.OnPreviewMouseMove(source.sessionKey, e);
			}
			Invoke((MethodInvoker)delegate
			{
				if (image != null)
				{
					positionLabel.Text = "X: " + e.X + " Y: " + e.Y;
					// Pixels are read only inside the image; outside it the pixel label keeps its
					// last text.
					if (e.X >= 0 && e.Y >= 0 && e.X < image.Width && e.Y < image.Height)
					{
						// Each 8-bit channel is scaled to the 16-bit range, in effect multiplied
						// by 257: 255 gives 65535 and 128 gives 32896.
						ushort red = (ushort)(image.GetPixel(e.X, e.Y).R * 65535 / 255);
						ushort green = (ushort)(image.GetPixel(e.X, e.Y).G * 65535 / 255);
						ushort blue = (ushort)(image.GetPixel(e.X, e.Y).B * 65535 / 255);
						pixelLabel.Text = "ADU: R" + red + " G" + green + " B" + blue;
					}
				}
			});
			((Control)sender).MouseMove += OnPreviewMouseMove;
		}

		/// <summary>
		/// Asks for a FIT file name on an STA thread and saves the current frame under it;
		/// cancelling saves nothing.
		/// </summary>
		internal void OnSaveFitClick(object sender, EventArgs e)
		{
			((ToolStripMenuItem)sender).Click -= OnSaveFitClick;
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = "FIT files|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz";
			if (Program.ShowDialogOnSta(dialog) == DialogResult.OK)
			{
				source.SaveCurrentFrame(dialog.FileName);
			}
			((ToolStripMenuItem)sender).Click += OnSaveFitClick;
		}

		/// <summary>
		/// Same as the FIT save, offering only .bmp names.
		/// </summary>
		internal void OnSaveBitmapClick(object sender, EventArgs e)
		{
			((ToolStripMenuItem)sender).Click -= OnSaveBitmapClick;
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = "BITMAP|*.bmp";
			if (Program.ShowDialogOnSta(dialog) == DialogResult.OK)
			{
				source.SaveCurrentFrame(dialog.FileName);
			}
			((ToolStripMenuItem)sender).Click += OnSaveBitmapClick;
		}

		/// <summary>
		/// Same as the FIT save, offering TIFF, JPEG and PNG names.
		/// </summary>
		internal void OnSavePictureClick(object sender, EventArgs e)
		{
			((ToolStripMenuItem)sender).Click -= OnSavePictureClick;
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = "Pictures|*.tif;*.tiff;*.jpeg;*.jpg;*.png";
			if (Program.ShowDialogOnSta(dialog) == DialogResult.OK)
			{
				source.SaveCurrentFrame(dialog.FileName);
			}
			((ToolStripMenuItem)sender).Click += OnSavePictureClick;
		}

		private void OnPreviewHover(object sender, EventArgs e)
		{
			PluginsPack.Util.OnPreviewMouseHover(source.sessionKey, e);
		}

		/// <summary>
		/// Raises CloseRequested with null event data, then disposes the tab.
		/// </summary>
		private void OnCloseClick(object sender, EventArgs e)
		{
			if (CloseRequested != null)
			{
				CloseRequested(this, null);
			}
			base.Dispose();
		}

		/// <summary>
		/// Toggles the stats panel and redoes the layout at once.
		/// </summary>
		private void OnAdvancedSettingsClick(object sender, EventArgs e)
		{
			controlsHidden = !controlsHidden;
			OnResized(this, null);
		}

		private void DrawImage()
		{
			// Markers are drawn on a copy, so image keeps the unmarked pixels used by the ADU
			// readout. The copy shown before is released.
			Image shown = preview.Image;
			preview.Image = (Bitmap)image.Clone();
			if (shown != null)
			{
				shown.Dispose();
			}
			// The search box side matches the crosshair cursor. With size 80 and a star centred at
			// (500, 300), the orange box spans (460, 260) to (540, 340).
			int size = (int)(Math.Min(preview.Image.Width, preview.Image.Height) * Overlay.searchRegion / 100d);
			Graphics graphics = Graphics.FromImage(preview.Image);
			Pen pen = new Pen(Color.Orange);
			if (source.primaryStar != null)
			{
				graphics.DrawRectangle(pen, source.primaryStar.Center.X - size / 2, source.primaryStar.Center.Y - size / 2, size, size);
			}
			if (source.secondaryStar != null)
			{
				graphics.DrawRectangle(pen, source.secondaryStar.Center.X - size / 2, source.secondaryStar.Center.Y - size / 2, size, size);
			}
			if (selecting)
			{
				using (Pen selectionPen = new Pen(Color.Yellow, 1f))
				{
					graphics.DrawRectangle(selectionPen, selectionStartX, selectionStartY, selectionWidth, selectionHeight);
				}
			}
			pen.Dispose();
			graphics.Dispose();
			// Show makes the tab visible. Then the readouts are refreshed, and for CaptureMode and
			// SerVideo the title shows frame index and total.
			Show();
			snrLabel.Text = "S/N Ratio: " + Math.Round(source.LastMeasure(), 2);
			aduLabel.Text = "Average ADU: " + source.AverageAdu().ToString();
			if (source.sourceKind == CameraStates.CaptureMode || source.sourceKind == CameraStates.SerVideo)
			{
				Text = source.DisplayName() + " - Frame " + source.FrameIndex() + "/" + source.frameTotal;
			}
			// The first frame drawn sets Running to false, after its number is shown. Later frames
			// leave Running unchanged.
			if (!hasImage)
			{
				source.Running(false);
			}
			hasImage = true;
		}

		private void UpdateLayout()
		{
			// When hidden, the stats panel is pushed below the client area. The scroll panel then
			// reaches the status bar.
			// A tab without a source has no stats panel, and the scroll panel reaches the status bar.
			if (StatsPanel != null)
			{
				StatsPanel.Top = controlsHidden ? ClientSize.Height : statusBar.Top - StatsPanel.Height;
			}
			// Height runs from the menu down to whichever is higher, the stats panel or the status
			// bar. With a client height of 700, a status bar top of 678, a 24-pixel menu and a
			// 200-high panel shown at 478, the scroll panel is 454 high; with the panel hidden it
			// is 654.
			scrollPanel.Size = new Size(ClientSize.Width, Math.Min(StatsPanel != null ? StatsPanel.Top : statusBar.Top, statusBar.Top) - menu.Height);
			scrollPanel.Location = new Point(0, menu.Height);
			// The pixel label sits 300 pixels from the status bar's right edge but never over the
			// ADU label. With the bar's right edge at 1000 it starts at 700, and the position
			// label starts at 885.
			pixelLabel.Location = new Point(Math.Max(aduLabel.Right + 5, statusBar.Right - 300), 2);
			positionLabel.Location = new Point(pixelLabel.Right + 5, 2);
			// Until the first frame, the gray placeholder is rebuilt at the new tab size.
			if (!hasImage)
			{
				preview.Image = new Bitmap(Width, Height - statusBar.Height - menu.Height);
				using (Graphics graphics = Graphics.FromImage(preview.Image))
				{
					graphics.FillRectangle(Brushes.DarkGray, 0, 0, preview.Width, preview.Height);
				}
			}
		}

		/// <summary>
		/// Shows the overlay and brings it above the tab's other controls.
		/// </summary>
		private void ShowOverlay()
		{
			Overlay.Show();
			Overlay.BringToFront();
		}
	}
}

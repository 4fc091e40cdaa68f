/*
 * A Windows Forms panel that shows and edits the settings of one capture source: exposure, gain,
 * temperature, debayer pattern, dark frame, frame count, region of interest, binning and equipment
 * details. Input handlers parse what the user enters and push it into the source. Values flow back
 * the other way through RefreshControls, which runs when a one-shot 3 s timer fires and on each
 * driver IsNewNumber event, and which finds controls by their Name. A second one-shot timer
 * marshals a countdown of the exposure gauge onto the UI thread about every 100 ms. The capture
 * button toggles saving through a save dialog, and frame-ready events update the count of frames
 * still to save.
 */
using System;
using System.Windows.Forms;
using System.Timers;
using System.Drawing;
using INDI;

namespace CameraCapture
{
    class CameraControlPanel : Control, IDisposable
    {
        /// <summary>
        /// The source every handler and refresh reads or writes. The constructor does not check it,
        /// so a null source fails in BuildLayout at the first sourceKind read.
        /// </summary>
        private CaptureSource source;
        /// <summary>
        /// One-shot timer whose callback updates the exposure gauge. It re-arms itself after each
        /// tick and is stopped in Dispose.
        /// </summary>
        private System.Threading.Timer statusTimer;
        /// <summary>
        /// One-shot timer that re-syncs named controls from the source. Each refresh pass re-arms
        /// it, and an InvalidOperationException during a pass disposes it.
        /// </summary>
        private System.Threading.Timer refreshTimer;
        /// <summary>
        /// Holds the number of frames to capture. It is a field because ApplyCaptureDuration reads
        /// it and UpdateCaptureState overwrites it with the frames still to save.
        /// </summary>
        private System.Windows.Forms.TextBox captureDurationField = new TextBox();
        /// <summary>
        /// Its text switches between Begin Capture and Stop Capture in OnCaptureClick, and returns
        /// to Begin Capture in UpdateCaptureState once saving ends.
        /// </summary>
        private System.Windows.Forms.Button captureButton = new Button();
        private System.Windows.Forms.Button previewButton = new Button();
        /// <summary>
        /// Its Name is set to the key RefreshControls uses to rewrite this label with the source's
        /// temperature reading.
        /// </summary>
        private System.Windows.Forms.Label temperatureLabel = new Label();
        /// <summary>
        /// These four labels start empty and are filled only by UpdateSensorInfo, from pixel size,
        /// ROI size and focal length.
        /// </summary>
        private System.Windows.Forms.Label ccdWidthLabel = new Label();
        private System.Windows.Forms.Label ccdHeightLabel = new Label();
        private System.Windows.Forms.Label fovXLabel = new Label();
        private System.Windows.Forms.Label fovYLabel = new Label();
        /// <summary>
        /// Written by UpdateExposureGauge on every status tick.
        /// </summary>
        private System.Windows.Forms.Label exposureGauge = new Label();

        /// <summary>
        /// Subscribes to the driver's IsNewNumber event before building, so any driver number
        /// update triggers RefreshControls. Dispose removes this subscription.
        /// </summary>
        public CameraControlPanel(CaptureSource source)
        {
            this.source = source;
            RALVILOR.MainForm.Driver.IsNewNumber += OnNewNumber;
            BuildLayout();
        }

        /// <summary>
        /// Runs when the panel is disposed, directly or with the tab that holds it. The finalizer's
        /// call, and a second one, only reach the base.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposing || IsDisposed)
            {
                base.Dispose(disposing);
                return;
            }
            // The driver event is unhooked first, so later number updates no longer reach this
            // panel. Each timer is then stopped with Change(-1, 0), where -1 is Timeout.Infinite,
            // and only after that is it disposed.
            RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
            statusTimer.Change(-1, 0);
            statusTimer.Dispose();
            refreshTimer.Change(-1, 0);
            refreshTimer.Dispose();
            // The children are copied to an array first. Disposing a control removes it from its
            // parent's Controls collection, and that would change the collection while the loop
            // enumerates it.
            Control[] children = new Control[Controls.Count];
            Controls.CopyTo(children, 0);
            foreach (Control child in children)
            {
                child.Dispose();
            }
            Controls.Clear();
            GC.Collect();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds four group boxes side by side, wires each control to its handler, then arms both
        /// timers. Most handlers are attached after the control's starting value is set, so
        /// building does not write values back to the source. The debayer combo and the diameter
        /// and focal length boxes are the exceptions. A second call would add another set of groups
        /// and reuse the existing timers.
        /// </summary>
        internal void BuildLayout()
        {
            // One tooltip instance serves every control. Delays are in milliseconds, and
            // ShowAlways lets tips appear even when the form is not active.
            ToolTip toolTip = new ToolTip();
            toolTip.AutoPopDelay = 5000;
            toolTip.InitialDelay = 1000;
            toolTip.ReshowDelay = 500;
            toolTip.ShowAlways = true;

            // top and left place the next control inside the current group, and each group resets
            // them. In the Control group's left column, the rows land at y 15, 41, 64, 110 and
            // 133.
            int top = 15;

            int left = 5;

            // Main configuration Group (left)
            GroupBox group = new GroupBox();
            group.Location = new Point(5, 15);
            group.Text = "Control";
            
            Label label = new Label();
            label.Size = new Size(70, 23);
            label.Location = new Point(left, top);
            label.Text = "Exposure (s)";
            // Settings are editable only when the source kind is Ascom or Indi. The preview
            // button below uses CaptureMode or Indi instead.
            label.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(label);
            
            ComboBox exposureCombo = new ComboBox();
            exposureCombo.FlatStyle = FlatStyle.Flat;
            exposureCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            
            exposureCombo.Size = new Size(50, 23);
            exposureCombo.Location = new Point(left + 75, top);
            toolTip.SetToolTip(exposureCombo, "Sets the exposure duration on this camera");
            // The Name is a lookup key. RefreshControls finds this combo by "exposure" to
            // re-select the source's exposure time, so renaming it stops that refresh.
            exposureCombo.Name = "exposure";
            // The items are boxed doubles, which OnExposureChanged unboxes with a (double) cast.
            // An int literal in this list would make that cast throw InvalidCastException.
            exposureCombo.Items.AddRange(new object[] { 0.05, 0.1, 0.5, 1d, 2d, 5d, 10d, 20d, 30d, 60d, 90d, 120d, 180d, 240d, 300d, 500d, 600d, 750d, 1000d });
            // Selecting 1 s before OnExposureChanged is attached leaves the source's exposure
            // untouched at build time. SelectedItem finds the boxed 1.0 by value equality.
            exposureCombo.SelectedItem = 1d;
            exposureCombo.SelectedIndexChanged += OnExposureChanged;
            exposureCombo.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(exposureCombo);
            
            top += 26;
            // The gauge stands right of the Gain label, on the same row.
            exposureGauge.Size = new Size(110, 23);
            exposureGauge.Location = new Point(left + 40, top);
            exposureGauge.Text = "";
            exposureGauge.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(exposureGauge);
            
            label = new Label();
            label.Size = new Size(35, 23);
            label.Location = new Point(left, top);
            label.Text = "Gain";
            label.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(label);

            top += 23;
            TrackBar gainBar = new TrackBar();
            gainBar.Size = new Size(150, 23);
            gainBar.Location = new Point(left, top);
            // Maximum is set before Minimum, and both are set before Value.
            gainBar.Maximum = source.GainMax();
            gainBar.Minimum = source.GainMin();
            // TrackBar.Value throws ArgumentOutOfRangeException outside Minimum to Maximum, so the
            // source's current gain must lie between its own GainMin and GainMax here.
            gainBar.Value = source.Gain();
            gainBar.SmallChange = 1;
            toolTip.SetToolTip(gainBar, "Sets the gain level on this camera");
            // ValueChanged fires for each step while the bar is dragged, so every intermediate
            // gain is sent to the source.
            gainBar.ValueChanged += OnGainChanged;
            gainBar.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(gainBar);
            
            top += 46;
            temperatureLabel.Size = new Size(110, 23);
            temperatureLabel.Location = new Point(left, top);
            temperatureLabel.Name = "temperature";
            temperatureLabel.Text = "Temperature: ";
            temperatureLabel.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(temperatureLabel);

            // This setpoint box has no Name, so RefreshControls never overwrites what the user
            // typed in it.
            TextBox textBox = new TextBox();
            
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Size = new Size(30, 23);
            textBox.Location = new Point(left + 115, top);
            toolTip.SetToolTip(textBox, "Sets the temperature on this camera");
            // The box starts with the current temperature reading. The handler is attached only
            // after that, so this does not send a setpoint.
            textBox.Text = source.Temperature().ToString();
            textBox.TextChanged += OnTemperatureTextChanged;
            textBox.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(textBox);

            top += 23;
            label = new Label();
            label.Size = new Size(50, 23);
            label.Location = new Point(left, top);
            label.Text = "deBayer";
            group.Controls.Add(label);
            
            ComboBox bayerCombo = new ComboBox();
            bayerCombo.FlatStyle = FlatStyle.Flat;
            bayerCombo.Size = new Size(50, 23);
            bayerCombo.Location = new Point(left + 55, top);
            toolTip.SetToolTip(bayerCombo, "Selects the bayer matrix of this camera");
            bayerCombo.Items.AddRange(new object[] { "RGGB", "GRBG", "GBRG", "BGGR", "none" });
            // Unlike the other selectors, the handler is attached before the index is set. The
            // source's OnBayerComboChanged therefore runs once during build, with index 4, "none",
            // selected. This combo is not a DropDownList, so text can also be typed into it.
            bayerCombo.SelectedIndexChanged += source.OnBayerComboChanged;
            bayerCombo.SelectedIndex = 4;
            group.Controls.Add(bayerCombo);
            
            // The second column of the Control group starts at x 165. Its rows fall at y 15, 41,
            // 67, 93 and 119, and the 36-pixel-tall preview button ends at 155, inside the
            // 160-pixel group.
            top = 15;
            left += 160;
            
            Button button = new Button();
            button.FlatStyle = FlatStyle.Flat;
            button.Size = new Size(150, 23);
            button.Location = new Point(left, top);
            toolTip.SetToolTip(button, "Selects the Dark for this stream");
            button.Text = "Apply Dark";
            button.Click += OnBrowseDarkClick;
            group.Controls.Add(button);
            
            top += 26;
            button = new Button();
            button.FlatStyle = FlatStyle.Flat;
            button.Size = new Size(150, 23);
            button.Location = new Point(left, top);
            toolTip.SetToolTip(button, "Clears the Dark for this stream");
            button.Text = "Clear Dark";
            button.Click += delegate(object sender, EventArgs e)
            {
                source.darkFramePath = "";
            };
            group.Controls.Add(button);
            
            top += 26;
            label = new Label();
            label.Size = new Size(95, 23);
            label.Location = new Point(left, top);
            label.Text = "Capture duration: ";
            label.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(label);

            captureDurationField.BorderStyle = BorderStyle.FixedSingle;
            // Starts with the source's frame count. While saving, UpdateCaptureState reuses this
            // field to show the frames left.
            captureDurationField.Text = source.FrameCounter().ToString();
            // These three controls take the source's display name instead of one of the fixed keys
            // that RefreshControls matches.
            captureDurationField.Name = source.DisplayName();
            captureDurationField.Size = new Size(50, 23);
            captureDurationField.Location = new Point(left + 100, top);
            captureDurationField.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(captureDurationField);

            top += 26;
            captureButton.Text = "Begin Capture";
            captureButton.Name = source.DisplayName();
            captureButton.FlatStyle = FlatStyle.Flat;
            captureButton.Click += OnCaptureClick;
            // Registered once per BuildLayout call. It keeps the preview button text and the
            // duration field's enabled state in step with the source's running state.
            source.AddRunningChangedHandler(new EventHandler<EventArgs>(OnDeviceChanged));
            captureButton.Size = new Size(150, 23);
            captureButton.Location = new Point(left, top);
            captureButton.Enabled = source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(captureButton);
            
            top += 26;
            previewButton.Text = "Preview";
            previewButton.Name = source.DisplayName();
            previewButton.FlatStyle = FlatStyle.Flat;
            previewButton.Click += OnPreviewClick;
            previewButton.Size = new Size(150, 36);
            previewButton.Location = new Point(left, top);
            previewButton.Enabled = source.sourceKind == CameraStates.CaptureMode || source.sourceKind == CameraStates.Indi;
            group.Controls.Add(previewButton);
            
            // The Control group is 330 by 160. The other three groups are 160 by 160 at x 340, 510
            // and 680, which leaves a 5-pixel gap and then two 10-pixel gaps.
            group.Size = new Size(330, 160);
            group.Location = new Point(5, 15);
            Controls.Add(group);

            
            // ROI Configuration Group (center)
            left = 5;
            top = 15;
            group = new GroupBox();
            group.Text = "ROI";
            
            label = new Label();
            label.Size = new Size(50, 23);
            label.Location = new Point(left, top);
            label.Text = "X offset";
            group.Controls.Add(label);
            
            TextBox roiBox = new TextBox();
            
            roiBox.BorderStyle = BorderStyle.FixedSingle;
            // The ROI Names serve as keys in two places: in OnRoiTextChanged, to pick which value
            // to set, and in RefreshControls, to rewrite the box from the source.
            roiBox.Name = "startx";
            roiBox.Size = new Size(50, 23);
            roiBox.Location = new Point(left + 55, top);
            toolTip.SetToolTip(roiBox, "Sets the X offset of this camera");
            // The text is set before the handler is attached, so filling the box does not resend
            // the offset.
            roiBox.Text = source.StartX().ToString();
            roiBox.TextChanged += OnRoiTextChanged;
            top += 26;
            group.Controls.Add(roiBox);
            
            label = new Label();
            label.Size = new Size(50, 23);
            label.Location = new Point(left, top);
            label.Text = "Y offset";
            group.Controls.Add(label);
            
            roiBox = new TextBox();
            
            roiBox.BorderStyle = BorderStyle.FixedSingle;
            roiBox.Name = "starty";
            roiBox.Size = new Size(50, 23);
            roiBox.Location = new Point(left + 55, top);
            toolTip.SetToolTip(roiBox, "Sets the Y offset of this camera");
            roiBox.Text = source.StartY().ToString();
            roiBox.TextChanged += OnRoiTextChanged;
            top += 26;
            group.Controls.Add(roiBox);
            
            label = new Label();
            label.Size = new Size(50, 23);
            label.Location = new Point(left, top);
            label.Text = "Width";
            group.Controls.Add(label);
            
            roiBox = new TextBox();
            
            roiBox.BorderStyle = BorderStyle.FixedSingle;
            roiBox.Name = "width";
            roiBox.Size = new Size(50, 23);
            roiBox.Location = new Point(left + 55, top);
            toolTip.SetToolTip(roiBox, "Sets the width of this camera");
            roiBox.Text = source.Width().ToString();
            roiBox.TextChanged += OnRoiTextChanged;
            top += 26;
            group.Controls.Add(roiBox);
            
            label = new Label();
            label.Size = new Size(50, 23);
            label.Location = new Point(left, top);
            label.Text = "Height";
            group.Controls.Add(label);
            
            roiBox = new TextBox();
            
            roiBox.BorderStyle = BorderStyle.FixedSingle;
            roiBox.Name = "height";
            roiBox.Size = new Size(50, 23);
            roiBox.Location = new Point(left + 55, top);
            toolTip.SetToolTip(roiBox, "Sets the height of this camera");
            roiBox.Text = source.Height().ToString();
            roiBox.TextChanged += OnRoiTextChanged;
            top += 26;
            group.Controls.Add(roiBox);
            
            label = new Label();
            label.Size = new Size(50, 23);
            label.Location = new Point(left, top);
            label.Text = "Binning";
            group.Controls.Add(label);
            
            ComboBox binCombo = new ComboBox();
            binCombo.FlatStyle = FlatStyle.Flat;
            binCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            // "BinXY" is the key RefreshControls uses to re-select the source's binning.
            binCombo.Name = "BinXY";
            binCombo.Size = new Size(50, 23);
            binCombo.Location = new Point(left + 55, top);
            toolTip.SetToolTip(binCombo, "Sets the binning of this camera");
            binCombo.Items.AddRange(new object[] { "1", "2", "3", "4" });
            // Binning 1 to 4 maps to index 0 to 3. A BinX of 0 clears the selection, and a BinX
            // above 4 makes this setter throw ArgumentOutOfRangeException.
            binCombo.SelectedIndex = source.BinX() - 1;
            binCombo.SelectedIndexChanged += OnBinningChanged;
            group.Controls.Add(binCombo);
            
            group.Size = new Size(160, 160);
            group.Location = new Point(340, 15);
            Controls.Add(group);

            
            // Details configuration Group (right)
            left = 5;
            top = 15;
            group = new GroupBox();
            group.Text = "Sensor Information";
            // These labels have no text until UpdateSensorInfo runs.
            ccdWidthLabel.Size = new Size(150, 18);
            ccdWidthLabel.Location = new Point(left, top);
            top += 21;
            group.Controls.Add(ccdWidthLabel);
            
            ccdHeightLabel.Size = new Size(150, 18);
            ccdHeightLabel.Location = new Point(left, top);
            top += 21;
            group.Controls.Add(ccdHeightLabel);
            
            fovXLabel.Size = new Size(150, 18);
            fovXLabel.Location = new Point(left, top);
            top += 21;
            group.Controls.Add(fovXLabel);
            
            fovYLabel.Size = new Size(150, 18);
            fovYLabel.Location = new Point(left, top);
            top += 21;
            group.Controls.Add(fovYLabel);
            
            Label infoLabel = new Label();
            
            infoLabel.Size = new Size(150, 18);
            infoLabel.Location = new Point(left, top);
            infoLabel.Name = "pixelsizex";
            // Rounded to three decimals. RefreshControls rewrites this label by its Name, using
            // the same format.
            infoLabel.Text = "X pixel size: " + Math.Round(source.PixelSizeX(), 3) + "microns";
            top += 21;
            group.Controls.Add(infoLabel);
            
            infoLabel = new Label();

            infoLabel.Size = new Size(150, 18);
            infoLabel.Location = new Point(left, top);
            infoLabel.Name = "pixelsizey";
            infoLabel.Text = "Y pixel size: " + Math.Round(source.PixelSizeY(), 3) + "microns";
            top += 21;
            group.Controls.Add(infoLabel);
            
            infoLabel = new Label();
            
            infoLabel.Size = new Size(150, 17);
            infoLabel.Location = new Point(left, top);
            // The sensor name is read once here and is not refreshed afterwards.
            infoLabel.Text = "Sensor: " + source.SensorName();
            top += 21;
            group.Controls.Add(infoLabel);
            
            group.Size = new Size(160, 160);
            group.Location = new Point(510, 15);
            Controls.Add(group);
            
            left = 5;
            top = 15;
            group = new GroupBox();
            group.Text = "Equipment Information";
            label = new Label();
            label.Size = new Size(70, 23);
            label.Location = new Point(left, top);
            label.Text = "Instrument: ";
            group.Controls.Add(label);
            
            textBox = new TextBox();
            
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Name = "instrument";
            textBox.Size = new Size(50, 23);
            textBox.Location = new Point(left + 75, top);
            toolTip.SetToolTip(textBox, "Sets the instrument used");
            // For instrument, observer and telescope, the text is set before the handler is
            // attached, so building does not write these back.
            textBox.Text = source.instrument;
            textBox.TextChanged += OnEquipmentTextChanged;
            group.Controls.Add(textBox);
            top += 26;
            label = new Label();
            label.Size = new Size(70, 23);
            label.Location = new Point(left, top);
            label.Text = "Observer: ";
            group.Controls.Add(label);
            
            textBox = new TextBox();
            
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Name = "observer";
            textBox.Size = new Size(50, 23);
            textBox.Location = new Point(left + 75, top);
            toolTip.SetToolTip(textBox, "Sets the observer name");
            textBox.Text = source.observer;
            textBox.TextChanged += OnEquipmentTextChanged;
            top += 26;
            group.Controls.Add(textBox);
            
            label = new Label();
            label.Size = new Size(70, 23);
            label.Location = new Point(left, top);
            label.Text = "Telescope: ";
            group.Controls.Add(label);
            
            textBox = new TextBox();
            
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Name = "telescope";
            textBox.Size = new Size(50, 23);
            textBox.Location = new Point(left + 75, top);
            toolTip.SetToolTip(textBox, "Sets the telescope used");
            textBox.Text = source.telescope;
            textBox.TextChanged += OnEquipmentTextChanged;
            top += 26;
            group.Controls.Add(textBox);
            
            label = new Label();
            label.Size = new Size(70, 23);
            label.Location = new Point(left, top);
            label.Text = "Diameter: ";
            group.Controls.Add(label);
            
            textBox = new TextBox();
            
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Name = "diameter";
            textBox.Size = new Size(50, 23);
            textBox.Location = new Point(left + 75, top);
            toolTip.SetToolTip(textBox, "Sets the diameter of the telescope (mm)");
            // Here the handler is attached before the text is set. Building therefore runs
            // OnEquipmentTextChanged once, which parses the shown aperture back into
            // source.aperture.
            textBox.TextChanged += OnEquipmentTextChanged;
            textBox.Text = source.aperture.ToString();
            top += 26;
            group.Controls.Add(textBox);
            
            label = new Label();
            label.Size = new Size(70, 23);
            label.Location = new Point(left, top);
            label.Text = "Focal lenght: ";
            group.Controls.Add(label);
            
            textBox = new TextBox();
            
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Name = "focallength";
            textBox.Size = new Size(50, 23);
            textBox.Location = new Point(left + 75, top);
            toolTip.SetToolTip(textBox, "Sets the focal length of the telescope (mm)");
            textBox.TextChanged += OnEquipmentTextChanged;
            group.Controls.Add(textBox);
            top += 26;
            // Setting the text runs the already attached handler. It stores the focal length and
            // calls RequestSensorInfoUpdate, which does nothing unless the panel already has a
            // handle.
            textBox.Text = source.focalLength.ToString();
            
            group.Size = new Size(160, 160);
            group.Location = new Point(680, 15);
            Controls.Add(group);
            
            // Main Canvas Size
            Size = new Size(group.Right + 5, 180);

            // The one-argument Timer constructor creates a stopped timer; nothing fires until
            // Change arms it. The null checks let a repeated BuildLayout call keep the existing
            // timers.
            if (statusTimer == null)
            {
                statusTimer = new System.Threading.Timer(OnStatusTimer);
            }
            if (refreshTimer == null)
            {
                refreshTimer = new System.Threading.Timer(OnLayoutTimer);
            }
            // A period of 0 makes each Change a single shot. The first status tick comes after 100
            // ms and the first refresh after 3 s, and each callback path re-arms its own timer.
            statusTimer.Change(100, 0);
            refreshTimer.Change(3000, 0);
        }

        /// <summary>
        /// Invoke runs UpdatePreviewState on the UI thread and blocks the caller until it finishes.
        /// Invoke throws if the handle does not exist, so the event is dropped in that case.
        /// </summary>
        public void OnDeviceChanged(object sender, EventArgs e)
        {
            if (IsHandleCreated)
                Invoke(new MethodInvoker(UpdatePreviewState));
        }

        /// <summary>
        /// Subscribed by OnCaptureClick when saving starts. Each ready frame refreshes the
        /// remaining count and the button text on the UI thread.
        /// </summary>
        internal void OnCaptureProgress(object sender, SizeEventArgs e)
        {
            if (IsHandleCreated)
            {
                Invoke(new MethodInvoker(UpdateCaptureState));
            }
        }

        /// <summary>
        /// Commits the duration field to the source. Text that does not parse as an int, or a
        /// negative number, becomes 0; for example "-3" and "abc" both end as 0. The field is then
        /// rewritten from the source, so it shows the count the source kept. UpdateCaptureState
        /// writes the remaining count into this field, so clicking the capture button after frames
        /// were saved commits that remainder as the new count.
        /// </summary>
        internal void ApplyCaptureDuration()
        {
            try
            {
                int duration;
                if (!Int32.TryParse(captureDurationField.Text, out duration))
                {
                    duration = 0;
                }
                else if (duration < 0)
                {
                    duration = 0;
                }

                source.FrameCounter(duration);
                captureDurationField.Text = source.FrameCounter().ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Sends the selected exposure to the source, then stores the source's exposure as
        /// lastExposureTime for the gauge to count down. The (int) cast truncates toward zero, so
        /// 0.5 s stores 0 and 2 s stores 2.
        /// </summary>
        internal void OnExposureChanged(object sender, EventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            // The handler detaches itself while it works and reattaches at the end, even after a
            // caught exception. A change made to this combo during the call therefore does not
            // re-enter it. The other input handlers follow the same pattern.
            comboBox.SelectedIndexChanged -= OnExposureChanged;
            try
            {
                source.ExposureTime((double)comboBox.SelectedItem);
                source.lastExposureTime = (int)source.ExposureTime();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + System.Environment.NewLine + ex.StackTrace);
            }
            comboBox.SelectedIndexChanged += OnExposureChanged;
        }


        /// <summary>
        /// Only text that parses as a double under the invariant culture with NumberStyles.Any
        /// reaches the source. Each keystroke that forms a number is sent, so typing -15 ignores
        /// "-", then sends -1, then -15.
        /// </summary>
        internal void OnTemperatureTextChanged(object sender, EventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            textBox.TextChanged -= OnTemperatureTextChanged;

            try
            {
                double value;
                if (Double.TryParse(textBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    source.Temperature(value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + System.Environment.NewLine + ex.StackTrace);
            }
            textBox.TextChanged += OnTemperatureTextChanged;
        }

        /// <summary>
        /// The trackbar's int value is narrowed to short for the source.
        /// </summary>
        internal void OnGainChanged(object sender, EventArgs e)
        {
            TrackBar trackBar = (TrackBar)sender;
            trackBar.ValueChanged -= OnGainChanged;

            try
            {
                source.Gain((short)trackBar.Value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + System.Environment.NewLine + ex.StackTrace);
            }
            trackBar.ValueChanged += OnGainChanged;
        }

        /// <summary>
        /// Dispatches on the box's Name. Focal length and diameter accept only text that parses as
        /// an invariant-culture double and otherwise keep the previous value. Only a focal length
        /// change recomputes sensor info, since UpdateSensorInfo uses focal length but not
        /// aperture. Instrument, telescope and observer take the text exactly as typed, including
        /// empty text.
        /// </summary>
        internal void OnEquipmentTextChanged(object sender, EventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            textBox.TextChanged -= OnEquipmentTextChanged;

            try
            {
                string name = textBox.Name;
                double value;

                if (name == "focallength")
                {
                    if (Double.TryParse(textBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                    {
                        source.focalLength = value;
                        RequestSensorInfoUpdate();
                    }
                }
                else if (name == "diameter")
                {
                    if (Double.TryParse(textBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
                    {
                        source.aperture = value;
                    }
                }
                else if (name == "instrument")
                {
                    source.instrument = textBox.Text;
                }
                else if (name == "telescope")
                {
                    source.telescope = textBox.Text;
                }
                else if (name == "observer")
                {
                    source.observer = textBox.Text;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + System.Environment.NewLine + ex.StackTrace);
            }
            textBox.TextChanged += OnEquipmentTextChanged;
        }

        /// <summary>
        /// Text that is not an integer is ignored. Offsets are clamped to between 0 and the full
        /// size minus 2, and sizes to between 1 and the space left after the current offset. On a
        /// 1920-pixel-wide sensor with X offset 100, a typed width of 2000 becomes 1820 and a typed
        /// X offset of 5000 becomes 1918. The clamped value goes only to the source; the box keeps
        /// the typed text until RefreshControls rewrites it.
        /// </summary>
        internal void OnRoiTextChanged(object sender, EventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            textBox.TextChanged -= OnRoiTextChanged;

            try
            {
                int value;
                if (Int32.TryParse(textBox.Text, out value))
                {
                    string name = textBox.Name;
                    if (name == "startx")
                    {
                        value = Math.Min(value, source.FullWidth() - 2);
                        value = Math.Max(value, 0);
                        source.StartX(value);
                    }
                    else if (name == "starty")
                    {
                        value = Math.Min(value, source.FullHeight() - 2);
                        value = Math.Max(value, 0);
                        source.StartY(value);
                    }
                    else if (name == "width")
                    {
                        // Width is bounded by the current offset only when width itself is edited.
                        // Raising the offset later does not shrink an existing width here.
                        value = Math.Min(value, source.FullWidth() - source.StartX());
                        value = Math.Max(value, 1);
                        source.Width(value);
                    }
                    else if (name == "height")
                    {
                        value = Math.Min(value, source.FullHeight() - source.StartY());
                        value = Math.Max(value, 1);
                        source.Height(value);
                    }

                    // Runs for every parsed value, because the used size and the field of view
                    // follow Width and Height.
                    RequestSensorInfoUpdate();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + System.Environment.NewLine + ex.StackTrace);
            }
            textBox.TextChanged += OnRoiTextChanged;
        }

        /// <summary>
        /// Runs UpdateSensorInfo on the UI thread and waits for it. Called from the UI thread,
        /// Invoke runs it directly. Before the panel has a handle, nothing happens.
        /// </summary>
        internal void RequestSensorInfoUpdate()
        {
            if (IsHandleCreated)
                Invoke(new MethodInvoker(UpdateSensorInfo));
        }

        /// <summary>
        /// Index 0 to 3 maps to binning 1 to 4, capped separately by each axis's maximum. Picking 4
        /// with MaxBinX 2 and MaxBinY 4 sets BinX 2 and BinY 4. The combo keeps showing 4 until the
        /// next refresh selects BinX - 1.
        /// </summary>
        internal void OnBinningChanged(object sender, EventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            comboBox.SelectedIndexChanged -= OnBinningChanged;
            
            try
            {
                source.BinX((short)Math.Min(comboBox.SelectedIndex + 1, source.MaxBinX()));
                source.BinY((short)Math.Min(comboBox.SelectedIndex + 1, source.MaxBinY()));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + System.Environment.NewLine + ex.StackTrace);
            }
            comboBox.SelectedIndexChanged += OnBinningChanged;
        }

        /// <summary>
        /// Thread-pool callback that queues UpdateExposureGauge onto the UI thread about every 100
        /// ms, matching the 0.1 s the gauge subtracts per tick. Both catch blocks drop errors from
        /// Invoke, such as a handle destroyed between the IsHandleCreated check and the call.
        /// </summary>
        internal void OnStatusTimer(object state)
        {
            // Returning here skips the re-arm below, so the status timer stays stopped after such
            // a tick.
            if (new System.Diagnostics.StackTrace().GetFrame(2).GetMethod().Name == "refreshTimer")
                return;

            try
            {
                if (IsHandleCreated)
                    Invoke(new MethodInvoker(UpdateExposureGauge));
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception)
            {
            }

            // The timer is one-shot and re-armed only after the work is done. Ticks therefore
            // never overlap, and each starts about 100 ms after the last one finished. A panel
            // disposed during the tick has disposed the timer, which then stays stopped.
            try
            {
                statusTimer.Change(100, 0);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the refresh timer fires. RefreshControls re-arms the
        /// timer for the next pass.
        /// </summary>
        internal void OnLayoutTimer(object state)
        {
            RefreshControls(this);
        }

        /// <summary>
        /// A driver number update triggers the same full pass as the timer. That pass also pushes
        /// the refresh timer's next shot 3 s later.
        /// </summary>
        internal void OnNewNumber(object sender, IsNewNumberEventArgs e)
        {
            RefreshControls(this);
        }

        /// <summary>
        /// Walks the control tree depth first from parent, enumerating Controls on the calling
        /// thread. For each control it Invokes a block on the UI thread that rewrites the control
        /// from the source when its Name is one of the keys set in BuildLayout. Each key has its
        /// own try, so one failing read does not skip the others. An InvalidOperationException in
        /// any of them unhooks the driver event and disposes the refresh timer.
        /// </summary>
        internal void RefreshControls(Control parent)
        {
            try
            {
                // Invoke is synchronous, so the delegate runs before the loop moves on and always
                // sees this iteration's control.
                foreach (Control control in parent.Controls)
                {
                    if (IsHandleCreated)
                        Invoke(new MethodInvoker(delegate()
                        {
                            try
                            {
                                if (control.Name == "temperature")
                                {
                                    control.TextChanged -= OnTemperatureTextChanged;
                                    control.Text = "Temperature: " + Math.Round(source.Temperature(),2).ToString() + "°C";
                                    control.TextChanged += OnTemperatureTextChanged;
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine(e.Message);
                                RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
                                refreshTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }

                            try
                            {
                                // The source's exposure is matched by value against the boxed
                                // doubles in the list.
                                if (control.Name == "exposure")
                                {
                                    ((ComboBox)control).SelectedIndexChanged -= OnExposureChanged;
                                    ((ComboBox)control).SelectedItem = source.ExposureTime();
                                    ((ComboBox)control).SelectedIndexChanged += OnExposureChanged;
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine(e.Message);
                                RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
                                refreshTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }

                            try
                            {
                                // Only BinX is shown, so if the axes differ the combo displays the
                                // X binning.
                                if (control.Name == "BinXY")
                                {
                                    ((ComboBox)control).SelectedIndexChanged -= OnBinningChanged;
                                    ((ComboBox)control).SelectedIndex = source.BinX() - 1;
                                    ((ComboBox)control).SelectedIndexChanged += OnBinningChanged;
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine(e.Message);
                                RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
                                refreshTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }

                            try
                            {
                                // The ROI boxes get the source's clamped values, which replace any
                                // out-of-range text typed earlier.
                                if (control.Name == "startx")
                                {
                                    control.TextChanged -= OnRoiTextChanged;
                                    control.Text = source.StartX().ToString();
                                    control.TextChanged += OnRoiTextChanged;
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine(e.Message);
                                RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
                                refreshTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }

                            try
                            {
                                if (control.Name == "starty")
                                {
                                    control.TextChanged -= OnRoiTextChanged;
                                    control.Text = source.StartY().ToString();
                                    control.TextChanged += OnRoiTextChanged;
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine(e.Message);
                                RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
                                refreshTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }

                            try
                            {
                                if (control.Name == "width")
                                {
                                    control.TextChanged -= OnRoiTextChanged;
                                    control.Text = source.Width().ToString();
                                    control.TextChanged += OnRoiTextChanged;
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine(e.Message);
                                RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
                                refreshTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }

                            try
                            {
                                if (control.Name == "height")
                                {
                                    control.TextChanged -= OnRoiTextChanged;
                                    control.Text = source.Height().ToString();
                                    control.TextChanged += OnRoiTextChanged;
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine(e.Message);
                                RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
                                refreshTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                            
                            try
                            {
                                if (control.Name == "pixelsizex")
                                {
                                    control.TextChanged -= OnEquipmentTextChanged;
                                    control.Text = "X pixel size: " + Math.Round(source.PixelSizeX(), 3) + "microns";
                                    control.TextChanged += OnEquipmentTextChanged;
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine(e.Message);
                                RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
                                refreshTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                            
                            try
                            {
                                if (control.Name == "pixelsizey")
                                {
                                    control.TextChanged -= OnEquipmentTextChanged;
                                    control.Text = "Y pixel size: " + Math.Round(source.PixelSizeY(), 3) + "microns";
                                    control.TextChanged += OnEquipmentTextChanged;
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                Console.WriteLine(e.Message);
                                RALVILOR.MainForm.Driver.IsNewNumber -= OnNewNumber;
                                refreshTimer.Dispose();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }

                            // Runs once per visited control, so the next refresh comes 3 s after
                            // the last control's update. If the timer was disposed above, Change
                            // throws ObjectDisposedException. Invoke rethrows it on the calling
                            // thread, where the outer catch swallows it and ends the walk.
                            refreshTimer.Change(3000, 0);
                        }));

                    // Called once per visited control, not once per pass, so a pass recomputes the
                    // sensor labels many times.
                    RequestSensorInfoUpdate();
                    // The top-level call visits the four group boxes, and this recursion reaches
                    // the controls inside them.
                    if (control.HasChildren)
                    {
                        RefreshControls(control);
                    }
                }
            }
            catch
            {
            }
        }
  
        /// <summary>
        /// Detaches its own Click handler while the dialog is open and restores it afterwards,
        /// whatever the result. Cancel leaves darkFramePath as it was. OK stores the chosen file
        /// name, filtered to the listed FITS extensions.
        /// </summary>
        internal void OnBrowseDarkClick(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            button.Click -= OnBrowseDarkClick;

            OpenFileDialog dialog = new OpenFileDialog();

            dialog.Filter = "FIT files|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz";

            if (Program.ShowDialogOnSta(dialog) == DialogResult.OK)
            {
                source.darkFramePath = dialog.FileName;
            }

            button.Click += OnBrowseDarkClick;
        }

        /// <summary>
        /// Acts as a toggle. The duration field is committed first, so a count of 0, or a click
        /// while already saving, stops saving and resets the button. Otherwise the user picks a
        /// save path. OK starts saving and subscribes OnCaptureProgress for per-frame updates;
        /// cancel leaves saving off.
        /// </summary>
        private void OnCaptureClick(object sender, EventArgs e)
        {
            ApplyCaptureDuration();

            if (source.FrameCounter() == 0 || source.Saving())
            {
                source.Saving(false);
                captureButton.Text = "Begin Capture";
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog();

            // Three filter entries: FITS names, picture formats, and both together. FilterIndex
            // defaults to 1, so the FITS entry is shown first.
            dialog.Filter = "FIT files|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz|" +
                        "Pictures|*.tif;*.tiff;*.bmp;*.jpeg;*.jpg;*.png|" +
                        "Any compatible file|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz;" +
                        "*.tif;*.tiff;*.bmp;*.jpeg;*.jpg;*.png";

            if (Program.ShowDialogOnSta(dialog) == DialogResult.OK)
            {
                source.savePath = dialog.FileName;
                source.Saving(true);
                // A capture started again keeps one handler.
                source.RemoveFrameReadyHandler(new EventHandler<SizeEventArgs>(OnCaptureProgress));
                source.AddFrameReadyHandler(new EventHandler<SizeEventArgs>(OnCaptureProgress));
                captureButton.Text = "Stop Capture";
            }
            else
            {
                source.Saving(false);
                captureButton.Text = "Begin Capture";
            }
        }

        /// <summary>
        /// Only flips the running state. The button text changes when the source raises its
        /// running-changed event and OnDeviceChanged runs.
        /// </summary>
        private void OnPreviewClick(object sender, EventArgs e)
        {
            source.Running(!source.Running());
        }

        /// <summary>
        /// The duration field is locked while saving, so the count cannot be edited mid-capture.
        /// </summary>
        private void UpdatePreviewState()
        {
            previewButton.Text = source.Running() ? "Stop" : "Preview";
            captureDurationField.Enabled = !source.Saving() && (source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi);
        }

        /// <summary>
        /// Shows the frames still to save. With FrameCounter 50 and savedCount 12, the field reads
        /// 38. Once Saving turns false, the button returns to Begin Capture and the field keeps its
        /// last remainder.
        /// </summary>
        private void UpdateCaptureState()
        {
            captureDurationField.Enabled = !source.Saving() && (source.sourceKind == CameraStates.Ascom || source.sourceKind == CameraStates.Indi);

            if (!source.Saving())
            {
                captureButton.Text = "Begin Capture";
            }

            captureDurationField.Text = (source.FrameCounter() - source.savedCount).ToString();
        }

        /// <summary>
        /// Worked example: pixel size 3.75 µm, width 1000 and focal length 500 mm give 3750 µm,
        /// shown as 3.75 mm. The field of view is 3750 / 500 × 206.3 = 1547.25 arcseconds, shown as
        /// 0:25:47.
        /// </summary>
        private void UpdateSensorInfo()
        {
            // A pixel size that is not positive, or a width that is not positive, falls back to 1,
            // so the used size is always positive.
            double x_ccd_um = (source.PixelSizeX() > 0.0 ? source.PixelSizeX() : 1) * (source.Width() > 0 ? source.Width() : 1);
            double y_ccd_um = (source.PixelSizeY() > 0.0 ? source.PixelSizeY() : 1) * (source.Height() > 0 ? source.Height() : 1);

            ccdWidthLabel.Text = "Used width: " + Math.Round(x_ccd_um / 1000, 3).ToString() + "mm";
            // Micrometres divided by millimetres give milliradians. 206.3 approximates the 206.265
            // arcseconds in one milliradian, so XFOV is in arcseconds. A focal length that is not
            // positive is replaced by 1.
            double XFOV = (x_ccd_um / (source.focalLength > 0.0 ? source.focalLength : 1)) * 206.3;
            // Shows degrees, minutes and seconds, each floored and without zero padding.
            fovXLabel.Text = "X FOV (DMS): " + (Math.Floor(XFOV / 3600.0) % 360.0) + ":" + (Math.Floor(XFOV / 60.0) % 60.0) + ":" + Math.Floor(XFOV % 60.0);

            ccdHeightLabel.Text = "Used height: " + Math.Round(y_ccd_um / 1000, 3).ToString() + "mm";
            double YFOV = (y_ccd_um / (source.focalLength > 0.0 ? source.focalLength : 1)) * 206.3;
            fovYLabel.Text = "Y FOV (DMS): " + (Math.Floor(YFOV / 3600.0) % 360.0) + ":" + (Math.Floor(YFOV / 60.0) % 60.0) + ":" + Math.Floor(YFOV % 60.0);
        }

        /// <summary>
        /// A negative lastExposureTime shows Waiting; otherwise the value is shown to one decimal.
        /// Positive values drop 0.1 per status tick, so 2 s reaches about zero after 20 ticks.
        /// Repeated subtraction of 0.1 is not exact in binary floating point, so the value may land
        /// just above or just below zero. A value below zero then shows Waiting, and an exact 0
        /// stays at Remaining 0.0s.
        /// </summary>
        private void UpdateExposureGauge()
        {
            if (source.lastExposureTime < 0.0)
            {
                exposureGauge.Text = "Waiting...";
            }
            else
            {
                exposureGauge.Text = "Remaining " + Math.Round(source.lastExposureTime, 1).ToString("0.0") + "s";
            }
            if (source.lastExposureTime > 0.0)
            {
                source.lastExposureTime -= 0.1;
            }
        }
    }
}

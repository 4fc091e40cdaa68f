/*
 * Defines small event-argument types for text, size and bitmap payloads, plus a tool window that
 * holds the alignment settings for one CaptureSource. The window builds its controls in code and
 * keeps each setting in a public field that the control handlers update. Its button starts or
 * stops an alignment session on the source. Any change of Aligning clears the source's detected
 * and tracked stars. Each handler unhooks itself while it writes back to its own control, so a
 * corrected value doesn't fire the handler again.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace CameraCapture
{
    /// <summary>
    /// Carries one string; the property wraps the field without checks, so a null text is stored as
    /// given.
    /// </summary>
    class TextEventArgs : EventArgs
    {
        string text;

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
            }
        }

        public TextEventArgs(string text)
        {
            Text = text;
        }
    }

    /// <summary>
    /// Width and height are public mutable fields with no range checks.
    /// </summary>
    class SizeEventArgs : EventArgs
    {
        public int Width;
        public int Height;

        public SizeEventArgs(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    class AlignmentForm : Form, IDisposable
    {
        /// <summary>
        /// The capture source whose star fields and running and saving state this window drives; it
        /// is assigned in BuildLayout, before the first Aligning assignment reads it.
        /// </summary>
        private CaptureSource source;
        private bool aligning;

        /// <summary>
        /// Every assignment, even false to false, clears all four star references on the source, so
        /// each start or stop makes star detection begin again, and then the button text is
        /// refreshed.
        /// </summary>
        public bool Aligning
        {
            get
            {
                return aligning;
            }
            set
            {
                source.primaryStar = null;
                source.secondaryStar = null;
                source.primaryStarTracked = null;
                source.secondaryStarTracked = null;
                aligning = value;
                RefreshButton();
            }
        }

        /// <summary>
        /// Kept within 1 to 100 by OnStarMassChanged.
        /// </summary>
        public int starMass = 75;
        public bool scalingEnabled = false;
        public bool rotationEnabled = false;
        public bool magneticStar = true;
        public bool manualAlign = false;
        /// <summary>
        /// When true, starting alignment first asks for a file for the aligned output.
        /// </summary>
        public bool promptForFile = true;
        /// <summary>
        /// Kept within 1 to 20 by OnSearchRegionChanged.
        /// </summary>
        public double searchRegion = 2;
        public Button alignButton = new Button();
        public string statusText = "";

        public AlignmentForm(CaptureSource source)
        {
            BuildLayout(source);
        }

        /// <summary>
        /// Stacks the controls downward with a running top: each label adds 23 and each input adds
        /// 26. Traced from top 15, the two label and box pairs end at 113, the button at 139 and
        /// the four check boxes at 243, so the client height is 243 + 15 = 258.
        /// </summary>
        internal void BuildLayout(CaptureSource captureSource)
        {
            source = captureSource;
            ToolTip toolTip = new ToolTip();
            toolTip.AutoPopDelay = 5000;
            toolTip.InitialDelay = 1000;
            toolTip.ReshowDelay = 500;
            toolTip.ShowAlways = true;

            int top = 15;
            // A non-top-level form can be placed inside another control.
            TopLevel = false;
            this.Text = "Alignment";
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;

            Label label = new Label();
            label.Size = new System.Drawing.Size(150, 23);
            label.Location = new System.Drawing.Point(5, top);
            top = top + 23;
            label.Text = "Search region";
            this.Controls.Add(label);
            TextBox box = new TextBox();
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Size = new System.Drawing.Size(150, 23);
            box.Location = new System.Drawing.Point(5, top);
            top = top + 26;
            toolTip.SetToolTip(box, "Sets the alignment search rectangle size");
            box.Text = Convert.ToString(searchRegion);
            box.TextChanged += this.OnSearchRegionChanged;
            this.Controls.Add(box);

            label = new Label();
            label.Size = new System.Drawing.Size(150, 23);
            label.Location = new System.Drawing.Point(5, top);
            top = top + 23;
            label.Text = "Star mass";
            this.Controls.Add(label);
            box = new TextBox();
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Size = new System.Drawing.Size(150, 23);
            box.Location = new System.Drawing.Point(5, top);
            top = top + 26;
            toolTip.SetToolTip(box, "Sets the intensity of the star to be detected (the lower is it, more sensible will be RALVILOR)");
            box.Text = Convert.ToString(starMass);
            box.TextChanged += this.OnStarMassChanged;
            this.Controls.Add(box);

            alignButton.Text = "Align and Save";
            alignButton.FlatStyle = FlatStyle.Flat;
            alignButton.Size = new System.Drawing.Size(150, 23);
            alignButton.Location = new System.Drawing.Point(5, top);
            top = top + 26;
            toolTip.SetToolTip(alignButton, "Start/Restart an alignment session.");
            alignButton.Click += OnAlignClick;
            // The source was assigned above, so the setter can clear its star fields; the handle
            // doesn't exist yet, so RefreshButton does nothing and the text set above stays.
            Aligning = false;
            this.Controls.Add(alignButton);

            CheckBox check = new CheckBox();
            check.FlatStyle = FlatStyle.Flat;
            check.Text = "Enable scaling";
            check.Size = new System.Drawing.Size(150, 23);
            check.Location = new System.Drawing.Point(5, top);
            check.CheckedChanged += OnScalingChanged;
            check.Checked = scalingEnabled;
            toolTip.SetToolTip(check, "Enable scaling during alignment.");
            this.Controls.Add(check);
            top = top + 26;

            check = new CheckBox();
            check.FlatStyle = FlatStyle.Flat;
            check.Text = "Enable rotation";
            check.Size = new System.Drawing.Size(150, 23);
            check.Location = new System.Drawing.Point(5, top);
            check.CheckedChanged += OnRotationChanged;
            check.Checked = rotationEnabled;
            toolTip.SetToolTip(check, "Enable rotating during alignment.");
            this.Controls.Add(check);
            top = top + 26;

            check = new CheckBox();
            check.FlatStyle = FlatStyle.Flat;
            check.Text = "Manual align";
            check.Size = new System.Drawing.Size(150, 23);
            check.Location = new System.Drawing.Point(5, top);
            check.Checked = manualAlign;
            check.CheckedChanged += OnManualChanged;
            toolTip.SetToolTip(check, "Enable manual alignment.");
            this.Controls.Add(check);
            top = top + 26;

            check = new CheckBox();
            check.FlatStyle = FlatStyle.Flat;
            check.Text = "Magnetic star";
            check.Size = new System.Drawing.Size(150, 23);
            check.Location = new System.Drawing.Point(5, top);
            check.Checked = magneticStar;
            check.CheckedChanged += this.OnMagneticChanged;
            toolTip.SetToolTip(check, "Enable star grabbing.");
            this.Controls.Add(check);
            top = top + 26;

            ClientSize = new System.Drawing.Size(160, top + 15);

            // Closing only hides the window, so it can be shown again with its settings intact.
            FormClosing += HideOnClose;
        }

        internal void HideOnClose(object sender, FormClosingEventArgs e)
        {
            Hide();
            e.Cancel = true;
        }

        /// <summary>
        /// The same detach, copy, reattach pattern is used by all four check box handlers; each
        /// copies the box state into its field.
        /// </summary>
        internal void OnScalingChanged(object sender, EventArgs e)
        {
            ((CheckBox)sender).CheckedChanged -= OnScalingChanged;
            scalingEnabled = ((CheckBox)sender).Checked;
            ((CheckBox)sender).CheckedChanged += OnScalingChanged;
        }
        internal void OnRotationChanged(object sender, EventArgs e)
        {
            ((CheckBox)sender).CheckedChanged -= this.OnRotationChanged;
            rotationEnabled = ((CheckBox)sender).Checked;
            ((CheckBox)sender).CheckedChanged += this.OnRotationChanged;
        }
        internal void OnMagneticChanged(object sender, EventArgs e)
        {
            ((CheckBox)sender).CheckedChanged -= this.OnMagneticChanged;
            magneticStar = ((CheckBox)sender).Checked;
            ((CheckBox)sender).CheckedChanged += this.OnMagneticChanged;
        }
        internal void OnManualChanged(object sender, EventArgs e)
        {
            ((CheckBox)sender).CheckedChanged -= this.OnManualChanged;
            manualAlign = ((CheckBox)sender).Checked;
            ((CheckBox)sender).CheckedChanged += this.OnManualChanged;
        }
        /// <summary>
        /// Toggles a session. On start, a confirmed dialog stores the save path and enables
        /// alternate saving; a cancelled dialog still starts alignment, just without alternate
        /// saving. On stop, capture halts, alternate saving ends and the stars are cleared. The
        /// click handler stays unhooked while the modal dialog is open.
        /// </summary>
        internal void OnAlignClick(object sender, EventArgs e)
        {
            alignButton.Click -= this.OnAlignClick;
            if (!Aligning)
            {
                if (promptForFile)
                {
                    SaveFileDialog dialog = new SaveFileDialog();
                    dialog.Filter = "FIT files|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz|Pictures|*.tif;*.tiff;*.bmp;*.jpeg;*.jpg;*.png|Any compatible file|*.fit;*.fits;*.fit.gz;*.fits.gz;*.fit.z;*.fits.z;*.fiz;*.fitz;*.tif;*.tiff;*.bmp;*.jpeg;*.jpg;*.png";
                    if (Program.ShowDialogOnSta(dialog) == DialogResult.OK)
                    {
                        source.alternateSavePath = dialog.FileName;
                        source.AlternateSaving(true);
                    }
                }
                // Aligning is set before capture resumes, so the run starts with cleared stars.
                Aligning = true;
                source.Running(true);
            }
            else
            {
                source.Running(false);
                source.AlternateSaving(false);
                Aligning = false;
            }
            alignButton.Click += this.OnAlignClick;
        }
        /// <summary>
        /// Marshals the text update onto the window's thread; before the handle exists nothing
        /// happens.
        /// </summary>
        internal void RefreshButton()
        {
            if (IsHandleCreated)
            {
                Invoke((MethodInvoker)(UpdateButtonText));
            }
        }

        /// <summary>
        /// Text that isn't an unsigned number (letters, empty or negative) and zero both reset the
        /// box and field to 2. Larger values are capped in the field only: typing 35 stores 20
        /// while the box still shows 35.
        /// </summary>
        internal void OnSearchRegionChanged(object sender, EventArgs e)
        {
            ((TextBox)sender).TextChanged -= OnSearchRegionChanged;
            uint value;
            if (!uint.TryParse(((TextBox)sender).Text, out value))
            {
                ((TextBox)sender).Text = "2";
                searchRegion = 2;
            }
            else
            {
                if (value < 1U)
                {
                    ((TextBox)sender).Text = "2";
                    searchRegion = 2;
                }
                else
                {
                    searchRegion = Math.Min(value, 20);
                }
            }
            ((TextBox)sender).TextChanged += OnSearchRegionChanged;
        }

        /// <summary>
        /// Unparseable text counts as 1, the value is clamped to 1..100, and the normalized text is
        /// written back. For example, 250 becomes 100, and an emptied box immediately shows 1.
        /// </summary>
        internal void OnStarMassChanged(object sender, EventArgs e)
        {
            ((TextBox)sender).TextChanged -= this.OnStarMassChanged;
            int value;
            if (!int.TryParse(((TextBox)sender).Text, out value))
            {
                value = 1;
            }
            starMass = Math.Min(Math.Max(value, 1), 100);
            ((TextBox)sender).Text = Convert.ToString(starMass);
            ((TextBox)sender).TextChanged += this.OnStarMassChanged;
        }

        /// <summary>
        /// Reads the backing field directly, so it makes no change to the source.
        /// </summary>
        private void UpdateButtonText()
        {
            if (!aligning)
            {
                alignButton.Text = "Align and Save";
                return;
            }
            alignButton.Text = "Stop Aligning";
        }
    }

    /// <summary>
    /// Holds a bitmap reference; nothing here disposes it.
    /// </summary>
    class ImageEventArgs : EventArgs
    {
        public System.Drawing.Bitmap Image;
        public ImageEventArgs(System.Drawing.Bitmap image)
        {
            Image = image;
        }
    }
}

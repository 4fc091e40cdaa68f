/*
 * Shows a borderless, topmost 480x320 splash window with an image, an animated "Loading" label and
 * a product-and-version label. It also exposes static helpers that other threads can call to add
 * text to the version label or close the window. Once the window is shown, a thread-pool timer
 * re-arms itself and marshals label updates onto the UI thread with Invoke. Closing the window
 * stops and disposes that timer.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;

namespace CameraCapture
{
    internal class SplashForm : Form
    {
        private System.Windows.Forms.Label loadingLabel = new System.Windows.Forms.Label();
        public System.Windows.Forms.Label VersionLabel = new System.Windows.Forms.Label();
        
        private System.Threading.Timer timer;
        private int counter = 0; 
        /// <summary>
        /// Set in the constructor and read by AppendMessage and CloseForm, so those helpers act on
        /// the most recently created SplashForm.
        /// </summary>
        internal static SplashForm Current;
        public SplashForm()
        {
            Current = this;
            TopMost = true;
            ControlBox = false;
            Text = string.Empty;
            FormBorderStyle = FormBorderStyle.None;
            Size = new Size(480, 320);

            PictureBox picture = new PictureBox();
            picture.Image = IconResources.BP();
            picture.Size = Size;
            picture.Location = new Point(0, 0);
            picture.Refresh();

            loadingLabel.Size = new Size(240, 20);
            loadingLabel.Location = new Point(0, 300);
            loadingLabel.TextAlign = ContentAlignment.MiddleLeft;
            loadingLabel.Text = "Loading";
            loadingLabel.Refresh();

            VersionLabel.Size = new Size(240, 20);
            VersionLabel.Location = new Point(240, 300);
            VersionLabel.TextAlign = ContentAlignment.MiddleRight;
            VersionLabel.Text = Application.ProductName + " " + Application.ProductVersion;
            loadingLabel.Refresh();

            this.Controls.Add(VersionLabel);
            this.Controls.Add(loadingLabel);
            // The picture is added last, which puts it lowest in z-order so both labels draw on
            // top of the image.
            this.Controls.Add(picture);
            
            this.CenterToScreen();
            
            Shown += new EventHandler(OnShown);
            FormClosing += new FormClosingEventHandler(OnFormClosing);

        }

        internal void OnShown(object sender, System.EventArgs e)
        {

            Shown -= new EventHandler(OnShown);
            this.Refresh();
            counter = 1;
            // The timer is created without a due time, and Change(1, 0) fires it once after 1 ms
            // with no period, so each tick has to re-arm it.
            timer = new System.Threading.Timer(OnTimerTick);
            timer.Change(1, 0);
            Shown += new EventHandler(OnShown);
        }

        internal void OnFormClosing(object sender, System.EventArgs e)
        {
            FormClosing -= new FormClosingEventHandler(OnFormClosing);
            timer.Change(Timeout.Infinite, 0);
            timer.Dispose();
            FormClosing += new FormClosingEventHandler(OnFormClosing);
        }

        internal void OnTimerTick(object sender)
        {
            try
            {
                if (IsHandleCreated)
                {
                    Invoke(new MethodInvoker(UpdateLoadingLabel));
                }
                // Re-arms as a one-shot after 707 ms instead of using a period, so ticks never
                // overlap, since Invoke blocks until the label update finishes.
                timer.Change(707, 0);
            }
            catch { }
        }
        private void UpdateLoadingLabel()
        {
            loadingLabel.Text = "Loading";
            // Adds counter % 20 dots: counter 1 gives one dot, 19 gives nineteen and 20 gives
            // none, so the trail restarts every 20 ticks.
            for (int x = 0; x < counter % 20; x++)
                loadingLabel.Text += ".";
            loadingLabel.Refresh();
            Application.DoEvents();
            counter++;
        }

        public static void AppendMessage(string message)
        {
            try
            {
                // Empty messages are ignored, and Invoke performs the append on the UI thread.
                if (Current.IsHandleCreated && message != "")
                {
                    Current.Invoke(new MethodInvoker(() =>
                    {
                        Current.VersionLabel.Text += message;
                    }));
                }
            }
            catch { }
        }

        public static void CloseForm(bool close)
        {
            try
            {
                // Closing raises FormClosing, whose handler stops the timer.
                if (Current.IsHandleCreated && close)
                {
                    Current.Invoke(new MethodInvoker(() =>
                    {
                        Current.Close();
                    }));
                }
            }
            catch { }
        }
    }
}

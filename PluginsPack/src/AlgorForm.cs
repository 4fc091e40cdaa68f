/*
 * Defines the base class for image plugins: each is a small, borderless tool window hosted inside
 * another control. It supplies helpers that build labelled controls, and each control reports its
 * changes through Util.update with the plugin's Hash. Subclasses implement Process for the pixel
 * work, the preview mouse callbacks, and the update, cleanup and dispose lifecycle hooks.
 * Util.GetMenuItems creates the instances. The Enable check box adds or removes the instance in
 * Util.PluginsEnabled under its Hash, and that collection is what Util forwards mouse events to.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PluginsPack
{
    public abstract class AlgorForm : Form
    {
        /// <summary>
        /// One tooltip component is shared by every control the Add helpers create on this form.
        /// </summary>
        public ToolTip tt = new ToolTip();
        /// <summary>
        /// Mirrors the Enable check box and is read when that box is built; Util.Dispose resets it
        /// to false.
        /// </summary>
        public bool enabled = false;
        /// <summary>
        /// Receives a frame of 16-bit samples with its dimensions and returns the processed frame;
        /// Util.clamp and Util.mean work in the same 0 to 65535 range.
        /// </summary>
        public abstract ushort[] Process(ushort[] p, int width, int height);
        public abstract void OnPreviewMouseDown(MouseEventArgs e);
        public abstract void OnPreviewMouseMove(MouseEventArgs e);
        public abstract void OnPreviewMouseUp(MouseEventArgs e);
        public abstract void OnPreviewMouseHover(EventArgs e);
        public abstract void OnPreviewMouseLeave(EventArgs e);
        /// <summary>
        /// Distinct from Form.Dispose: Util.Dispose calls cleanup, then this, then Form.Dispose, on
        /// each enabled plugin.
        /// </summary>
        public abstract void dispose();
        public abstract void update();
        public abstract void cleanup();

        /// <summary>
        /// Session key: it selects this instance's collection in Util.PluginsEnabled and travels
        /// with every Util.update call.
        /// </summary>
        public int Hash = 0;
        /// <summary>
        /// Caption of the top-level menu this plugin is grouped under by Util.GetMenuItems; plugins
        /// sharing a value share one menu.
        /// </summary>
        public string MenuStrip = "Plugins";

        public AlgorForm()
        {
            // A non-top-level form can be added to another control's Controls collection, which
            // Util.GetMenuItems does with each plugin.
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(275, 20);

            // Delays are in milliseconds.
            tt.AutoPopDelay = 5000;
            tt.InitialDelay = 1000;
            tt.ReshowDelay = 500;
            tt.ShowAlways = true;
            // Closing only hides the form, so the same instance can be shown again from its menu
            // entry.
            FormClosing += This_FormClosing;
        }
         
        /// <summary>
        /// Searches the siblings of me, excluding any control with me's own name, and returns the
        /// first match or null.
        /// </summary>
        public Control findBrother(string name, Control me)
        {
            foreach (Control o in me.Parent.Controls)
            {
                if (o.Name != me.Name && o.Name == name)
                {
                    return o;
                }
            }
            return null;
        }
        /// <summary>
        /// Looks only at direct children, not deeper descendants, and returns null when none
        /// matches.
        /// </summary>
        public Control findChild(string name, Control me)
        {
            foreach (Control o in me.Controls)
            {
                if (o.Name == name)
                {
                    return o;
                }
            }
            return null;
        }

        /// <summary>
        /// location is the Y coordinate; buttons sit at X 5. Any exception while building is
        /// written to the console, and the control is then not added.
        /// </summary>
        public void AddButton(Control g, string name, string text, string tooltip, int location, EventHandler e)
        {
            try
            {
                Button b = new Button();
                b.FlatStyle = FlatStyle.Flat;
                b.Size = new Size(100, 23);
                b.Location = new Point(5, location);
                b.Name = name;
                b.Text = text;
                tt.SetToolTip(b, tooltip);
                b.Click += e;
                // Attached after e, so the caller's handler runs before listeners to Util.Update
                // see the click.
                b.Click += (a, c) =>
                {
                    Util.update(b, Hash);
                };
                g.Controls.Add(b);
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
        }
        public void AddTextBox(Control g, string name, string text, string tooltip, int location, EventHandler e)
        {
            try
            {
                TextBox t = new TextBox();
                t.BorderStyle = BorderStyle.FixedSingle;
                t.Size = new Size(75, 28);
                // Text boxes start at X 85, to the right of an 80-pixel label placed at X 5 by
                // AddLabel.
                t.Location = new Point(85, location);
                t.Name = name;
                tt.SetToolTip(t, tooltip);
                t.TextChanged += e;
                t.TextChanged += (a, b) =>
                {
                    Util.update(t, Hash);
                };
                // Set after both handlers are attached, so the initial text already fires e and
                // Util.update once.
                t.Text = text;
                g.Controls.Add(t);
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
        }
        public void AddCheckBox(Control g, string name, string text, string tooltip, int location, EventHandler e)
        {
            try
            {
                CheckBox t = new CheckBox();
                t.FlatStyle = FlatStyle.Flat;
                t.Size = new Size(150, 28);
                t.Location = new Point(5, location);
                t.Name = name;
                tt.SetToolTip(t, tooltip);
                t.CheckedChanged += e;
                t.CheckedChanged += (a, b) =>
                {
                    Util.update(t, Hash);
                };
                t.Text = text;
                g.Controls.Add(t);
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
        }
        public void AddLabel(Control g, string text, int location, string name = "")
        {
            try
            {
                Label l = new Label();
                l.Text = text;
                l.Name = name;
                l.Size = new Size(80, 23);
                // Shifted down 3 pixels so the label text lines up with an input placed at the
                // same location.
                l.Location = new Point(5, location + 3);
                g.Controls.Add(l);
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
        }
        public void AddTrackBar(Control g, string name, string tooltip, int min, int max, int value, int location, EventHandler e)
        {
            try
            {
                TrackBar t = new TrackBar();
                t.TickStyle = TickStyle.None;
                t.Minimum = min;
                t.Maximum = max;
                t.SmallChange = 1;
                t.Size = new Size(150, 33);
                t.Location = new Point(85, location);
                t.Name = name;
                tt.SetToolTip(t, tooltip);
                t.ValueChanged += e;
                t.ValueChanged += (a, b) =>
                {
                    Util.update(t, Hash);
                };
                // Assigned after the handlers, so e and Util.update run for the initial value only
                // when it differs from the track bar's current Value.
                t.Value = value;
                g.Controls.Add(t);
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
        }
        /// <summary>
        /// The box takes its state from enabled and is always named "enable", so it can be looked
        /// up with findChild.
        /// </summary>
        public void AddEnableButton(Control g, int location, string tooltip = "")
        {
            try
            {
                CheckBox c = new CheckBox();
                c.FlatStyle = FlatStyle.Flat;
                c.Name = "enable";
                c.Text = "Enable";
                c.Checked = enabled;
                c.CheckedChanged += enabled_CheckedChanged;
                c.Location = new Point(5, location);
                c.Size = new Size(80, 28);
                tt.SetToolTip(c, tooltip);
                g.Controls.Add(c);
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
        }
        public void AddComboBox(Control g, string name, string tooltip, string[] values, int location, EventHandler e)
        {
            try
            {
                ComboBox c = new ComboBox();
                c.FlatStyle = FlatStyle.Flat;
                c.DropDownStyle = ComboBoxStyle.DropDownList;
                c.Items.AddRange(values);
                c.SelectedIndexChanged += e;
                c.SelectedIndexChanged += (a, b) =>
                {
                    Util.update(c, Hash);
                };
                // Selecting index 0 fires e once for the initial choice. With an empty values
                // array this throws, the message is logged and the box is not added.
                c.SelectedIndex = 0;
                c.Location = new Point(110, location);
                c.Size = new Size(100, 23);
                tt.SetToolTip(c, tooltip);
                g.Controls.Add(c);
            }
            catch (Exception x)
            {
                Console.WriteLine(x.Message);
            }
        }

        /// <summary>
        /// Assumes the sender is a CheckBox and that Util.PluginsEnabled already holds a collection
        /// for Hash.
        /// </summary>
        internal void enabled_CheckedChanged(object sender, EventArgs e)
        {
            ((CheckBox)sender).CheckedChanged -= enabled_CheckedChanged;
            enabled = ((CheckBox)sender).Checked;
            if (enabled)
                ((Collection<AlgorForm>)Util.PluginsEnabled[Hash]).Add(this);
            else
                ((Collection<AlgorForm>)Util.PluginsEnabled[Hash]).Remove(this);
            update();
            // The frame is processed again only once the new state is set.
            Util.update(sender, Hash);
            ((CheckBox)sender).CheckedChanged += enabled_CheckedChanged;
        }

        internal void This_FormClosing(object sender, FormClosingEventArgs e)
        {
            Hide();
            e.Cancel = true;
        }

        /// <summary>
        /// Shows form modally on a new STA thread and blocks the caller until it closes, so the
        /// dialog runs in a single-threaded apartment whatever the calling thread's apartment is.
        /// </summary>
        public static DialogResult STAShowDialog(Form form)
        {
            DialogState state = new DialogState();
            state.Dialog = form;
            Thread msgThread = new Thread(new ThreadStart(state.ThreadProcShowDialog));
            msgThread.SetApartmentState(ApartmentState.STA);
            msgThread.Start();
            msgThread.Join();
            return state.Result;
        }

        /// <summary>
        /// Carries the form into the worker thread and its DialogResult back out; Result is read
        /// only after Join.
        /// </summary>
        internal class DialogState
        {
            public DialogResult Result;
            public Form Dialog;
            public void ThreadProcShowDialog()
            {
                Result = Dialog.ShowDialog();
            }
        }
    }
}

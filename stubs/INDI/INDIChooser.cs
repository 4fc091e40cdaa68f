// Part of a small implementation of the INDI protocol (XML over TCP), written for this program
// because no package registry serves an INDI library for .NET: the dialog in which a user
// connects to an INDI server and picks one of its devices.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace INDI.Forms
{
	public class INDIChooser : Form
	{
		/// <summary>
		/// After OK, the connected client and the name of the device picked; after Cancel, null.
		/// </summary>
		public INDIClient client;
		public string deviceSelected;

		private TextBox hostBox = new TextBox();
		private TextBox portBox = new TextBox();
		private ComboBox deviceCombo = new ComboBox();
		private Label messageLabel = new Label();

		public INDIChooser()
		{
			Text = "INDI Camera";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			AddRow("Host", hostBox, 5);
			hostBox.Text = "localhost";
			AddRow("Port", portBox, 31);
			portBox.Text = "7624";
			Button connectButton = AddButton("Connect", 5, 57);
			connectButton.Click += OnConnectClick;
			AddRow("Device", deviceCombo, 83);
			deviceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
			messageLabel.Location = new Point(5, 109);
			messageLabel.Size = new Size(250, 36);
			Controls.Add(messageLabel);
			Button okButton = AddButton("OK", 5, 148);
			okButton.Click += OnOkClick;
			Button cancelButton = AddButton("Cancel", 100, 148);
			cancelButton.Click += delegate (object sender, EventArgs e)
			{
				Close();
			};
			FormClosed += OnClosed;
			ClientSize = new Size(260, 177);
		}

		private void AddRow(string text, Control field, int top)
		{
			Label label = new Label();
			label.Text = text;
			label.Location = new Point(5, top + 3);
			label.Size = new Size(50, 18);
			Controls.Add(label);
			field.Location = new Point(60, top);
			field.Size = new Size(195, 23);
			Controls.Add(field);
		}

		private Button AddButton(string text, int left, int top)
		{
			Button button = new Button();
			button.Text = text;
			button.Location = new Point(left, top);
			button.Size = new Size(90, 23);
			Controls.Add(button);
			return button;
		}

		internal void OnConnectClick(object sender, EventArgs e)
		{
			Disconnect();
			deviceCombo.Items.Clear();
			int port;
			if (!int.TryParse(portBox.Text, out port))
			{
				messageLabel.Text = "The port must be a number.";
				return;
			}
			client = new INDIClient();
			client.Connect(hostBox.Text, port);
			if (!client.Connected)
			{
				messageLabel.Text = "Cannot connect to " + hostBox.Text + ":" + port + ".";
				client = null;
				return;
			}
			// The devices arrive in the server's answer to getProperties.
			for (int wait = 0; wait < 30 && client.DeviceNames.Length == 0; wait++)
			{
				Thread.Sleep(100);
			}
			Thread.Sleep(300);
			deviceCombo.Items.AddRange(client.DeviceNames);
			if (deviceCombo.Items.Count > 0)
			{
				deviceCombo.SelectedIndex = 0;
			}
			messageLabel.Text = "Connected: " + deviceCombo.Items.Count + " device(s).";
		}

		internal void OnOkClick(object sender, EventArgs e)
		{
			if (client == null || deviceCombo.SelectedItem == null)
			{
				messageLabel.Text = "Connect and pick a device first.";
				return;
			}
			deviceSelected = (string)deviceCombo.SelectedItem;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void OnClosed(object sender, FormClosedEventArgs e)
		{
			if (DialogResult != DialogResult.OK)
			{
				Disconnect();
			}
		}

		private void Disconnect()
		{
			if (client != null)
			{
				client.Disconnect();
				client = null;
			}
		}
	}
}

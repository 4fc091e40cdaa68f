// Part of a small implementation of the INDI protocol (XML over TCP), written for this program
// because no package registry serves an INDI library for .NET: the client, which holds devices.
// Connected to an INDI server it mirrors the server's devices from its def, set and del messages
// and sends new values; unconnected it holds the devices a program adds, which an INDIServer can
// serve as a driver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace INDI
{
	public class INDIClient : IDisposable
	{
		public string Name = "";
		private readonly Dictionary<string, INDIDevice> devices = new Dictionary<string, INDIDevice>();
		private TcpClient tcp;
		private Stream stream;
		private readonly object writeLock = new object();

		/// <summary>
		/// A client of a server that serves this one as a driver sent a new number or switch value,
		/// already applied to the device.
		/// </summary>
		public event EventHandler<IsNewNumberEventArgs> IsNewNumber;
		public event EventHandler<IsNewSwitchEventArgs> IsNewSwitch;
		/// <summary>
		/// A vector was defined, changed or deleted, here or on the server this client is connected to.
		/// </summary>
		public event EventHandler<VectorEventArgs> Defined;
		public event EventHandler<VectorEventArgs> Updated;
		public event EventHandler<VectorEventArgs> Deleted;

		public bool Connected { get; private set; }

		public string[] DeviceNames
		{
			get { lock (devices) { return devices.Keys.ToArray(); } }
		}

		/// <summary>
		/// Connects to an INDI server and asks for its properties. A connection that fails throws
		/// nothing and leaves Connected false.
		/// </summary>
		public void Connect(string host, int port)
		{
			try
			{
				Disconnect();
				TcpClient client = new TcpClient();
				if (!client.ConnectAsync(host, port).Wait(5000))
				{
					client.Close();
					return;
				}
				tcp = client;
				stream = client.GetStream();
				Connected = true;
				Thread reader = new Thread(() => Read(client.GetStream()));
				reader.IsBackground = true;
				reader.Name = "INDI client " + host + ":" + port;
				reader.Start();
				Send(new XElement("getProperties", new XAttribute("version", "1.7")));
			}
			catch (Exception ex)
			{
				Console.WriteLine("INDI: " + (ex.InnerException ?? ex).Message);
				Disconnect();
			}
		}

		public void Disconnect()
		{
			Connected = false;
			if (tcp != null)
			{
				tcp.Close();
				tcp = null;
				stream = null;
			}
		}

		public void Dispose()
		{
			Disconnect();
		}

		public INDIDevice AddDevice(string name)
		{
			lock (devices)
			{
				if (!devices.ContainsKey(name))
				{
					devices[name] = new INDIDevice(name, this);
				}
				return devices[name];
			}
		}

		public INDIDevice GetDevice(string name)
		{
			lock (devices)
			{
				INDIDevice device;
				return name != null && devices.TryGetValue(name, out device) ? device : null;
			}
		}

		public void RemoveDevice(string name)
		{
			INDIDevice device;
			lock (devices)
			{
				if (!devices.TryGetValue(name, out device))
				{
					return;
				}
				devices.Remove(name);
			}
			if (Deleted != null)
			{
				Deleted(this, new VectorEventArgs(null) { Device = name });
			}
		}

		internal void OnDefined(IVector vector)
		{
			if (Defined != null)
			{
				Defined(this, new VectorEventArgs(vector));
			}
		}

		internal void OnUpdated(IVector vector)
		{
			if (Updated != null)
			{
				Updated(this, new VectorEventArgs(vector));
			}
		}

		/// <summary>
		/// Raised by a server for the new values its clients send to this driver's devices.
		/// </summary>
		internal void OnNewValues(IVector vector)
		{
			if (vector is INumberVector && IsNewNumber != null)
			{
				IsNewNumber(this, new IsNewNumberEventArgs((INumberVector)vector));
			}
			if (vector is ISwitchVector && IsNewSwitch != null)
			{
				IsNewSwitch(this, new IsNewSwitchEventArgs((ISwitchVector)vector));
			}
		}

		/// <summary>
		/// Sends one message to the server; without a connection nothing is sent.
		/// </summary>
		internal void Send(XElement message)
		{
			Stream target = stream;
			if (target == null)
			{
				return;
			}
			try
			{
				INDIStream.Write(target, message, writeLock);
			}
			catch (Exception ex)
			{
				Console.WriteLine("INDI: " + ex.Message);
				Disconnect();
			}
		}

		/// <summary>
		/// Sends a newXxxVector that sets the named elements of a vector.
		/// </summary>
		public void SendNewValues(string device, string vector, string kind, params KeyValuePair<string, string>[] values)
		{
			Send(new XElement("new" + kind + "Vector", new XAttribute("device", device), new XAttribute("name", vector),
				values.Select(v => new XElement("one" + kind, new XAttribute("name", v.Key), v.Value))));
		}

		public void EnableBlob(string device)
		{
			Send(new XElement("enableBLOB", new XAttribute("device", device), "Also"));
		}

		private void Read(Stream source)
		{
			try
			{
				INDIStream.Read(source, Handle);
			}
			catch (Exception ex)
			{
				if (Connected)
				{
					Console.WriteLine("INDI: " + ex.Message);
				}
			}
			if (stream == source)
			{
				Connected = false;
			}
		}

		/// <summary>
		/// Applies one message of the server to the devices held here.
		/// </summary>
		private void Handle(XElement message)
		{
			string tag = message.Name.LocalName;
			string deviceName = (string)message.Attribute("device");
			string vectorName = (string)message.Attribute("name");
			if (deviceName == null)
			{
				return;
			}
			if (tag.StartsWith("def") && tag.EndsWith("Vector"))
			{
				IVector vector = INDIStream.FromDefinition(message);
				if (vector != null)
				{
					AddDevice(deviceName).AddVector(vector);
				}
			}
			else if (tag.StartsWith("set") && tag.EndsWith("Vector"))
			{
				INDIDevice device = GetDevice(deviceName);
				IVector vector = device == null ? null : device.GetVector(vectorName);
				if (vector != null)
				{
					vector.State = (string)message.Attribute("state") ?? vector.State;
					foreach (XElement element in message.Elements())
					{
						vector.Apply(element);
					}
					OnUpdated(vector);
				}
			}
			else if (tag == "delProperty")
			{
				if (vectorName == null)
				{
					RemoveDevice(deviceName);
				}
				else if (GetDevice(deviceName) != null)
				{
					GetDevice(deviceName).RemoveVector(vectorName);
				}
			}
		}
	}

	/// <summary>
	/// The wire form shared by the client and the server: a stream of top-level XML elements with
	/// no root, each read whole before it is handed on.
	/// </summary>
	internal static class INDIStream
	{
		public static void Write(Stream target, XElement message, object writeLock)
		{
			byte[] data = Encoding.UTF8.GetBytes(message.ToString(SaveOptions.DisableFormatting) + "\n");
			lock (writeLock)
			{
				target.Write(data, 0, data.Length);
				target.Flush();
			}
		}

		/// <summary>
		/// Reads until the stream ends, cutting it into elements by counting open and close tags,
		/// with quoted attribute values passed over whole.
		/// </summary>
		public static void Read(Stream source, Action<XElement> handle)
		{
			StreamReader reader = new StreamReader(source, new UTF8Encoding(false));
			StringBuilder element = new StringBuilder();
			int depth = 0;
			int next;
			while ((next = reader.Read()) >= 0)
			{
				char c = (char)next;
				if (c != '<')
				{
					if (depth > 0)
					{
						element.Append(c);
					}
					continue;
				}
				StringBuilder tag = new StringBuilder("<");
				char quote = '\0';
				while ((next = reader.Read()) >= 0)
				{
					c = (char)next;
					tag.Append(c);
					if (quote != '\0')
					{
						quote = c == quote ? '\0' : quote;
					}
					else if (c == '"' || c == '\'')
					{
						quote = c;
					}
					else if (c == '>')
					{
						break;
					}
				}
				string text = tag.ToString();
				if (text.StartsWith("<?") || text.StartsWith("<!"))
				{
					continue;
				}
				element.Append(text);
				if (text.StartsWith("</"))
				{
					depth--;
				}
				else if (!text.EndsWith("/>"))
				{
					depth++;
				}
				if (depth <= 0)
				{
					depth = 0;
					XElement message = null;
					try
					{
						message = XElement.Parse(element.ToString());
					}
					catch (Exception ex)
					{
						Console.WriteLine("INDI: " + ex.Message);
					}
					element.Clear();
					if (message != null)
					{
						handle(message);
					}
				}
			}
		}

		/// <summary>
		/// Builds a vector from its defXxxVector message.
		/// </summary>
		public static IVector FromDefinition(XElement message)
		{
			string device = (string)message.Attribute("device");
			string name = (string)message.Attribute("name");
			string label = (string)message.Attribute("label");
			string group = (string)message.Attribute("group");
			string perm = (string)message.Attribute("perm");
			string rule = (string)message.Attribute("rule");
			IVector vector = null;
			switch (message.Name.LocalName)
			{
			case "defNumberVector":
				vector = new INumberVector(device, name, label, group, perm, rule, message.Elements("defNumber").Select(e =>
					new INDINumber((string)e.Attribute("name"), (string)e.Attribute("label"), (string)e.Attribute("format"),
						IVector.Parse((string)e.Attribute("min") ?? "0"), IVector.Parse((string)e.Attribute("max") ?? "0"),
						IVector.Parse((string)e.Attribute("step") ?? "0"), IVector.Parse(e.Value))).ToList());
				break;
			case "defSwitchVector":
				vector = new ISwitchVector(device, name, label, group, perm, rule, message.Elements("defSwitch").Select(e =>
					new INDISwitch((string)e.Attribute("name"), (string)e.Attribute("label"), e.Value.Trim() == "On")).ToList());
				break;
			case "defTextVector":
				vector = new ITextVector(device, name, label, group, perm, rule, message.Elements("defText").Select(e =>
					new INDIText((string)e.Attribute("name"), (string)e.Attribute("label"), e.Value.Trim())).ToList());
				break;
			case "defBLOBVector":
				vector = new IBlobVector(device, name, label, group, perm, rule, message.Elements("defBLOB").Select(e =>
					new INDIBlob((string)e.Attribute("name"), (string)e.Attribute("label"), "", new byte[0], 0)).ToList());
				break;
			}
			if (vector != null)
			{
				vector.State = (string)message.Attribute("state") ?? vector.State;
			}
			return vector;
		}
	}
}

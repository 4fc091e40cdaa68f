// Part of a small implementation of the INDI protocol (XML over TCP), written for this program
// because no package registry serves an INDI library for .NET: the server. It serves the devices
// of its drivers (INDIClient objects) to INDI clients: it answers getProperties, passes every
// change of a driver's device on as a setXxxVector (BLOBs only to clients that enabled them), and
// applies the new values its clients send, raising the driver's IsNewNumber or IsNewSwitch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace INDI
{
	public class INDIServer
	{
		private readonly string address;
		private readonly List<INDIClient> drivers = new List<INDIClient>();
		private readonly List<Connection> connections = new List<Connection>();
		private TcpListener listener;

		private class Connection
		{
			public TcpClient Tcp;
			public Stream Stream;
			public readonly object WriteLock = new object();
			/// <summary>
			/// The enableBLOB word for each device, "*" standing for every device.
			/// </summary>
			public readonly Dictionary<string, string> BlobModes = new Dictionary<string, string>();

			public string BlobMode(string device)
			{
				lock (BlobModes)
				{
					string mode;
					return BlobModes.TryGetValue(device, out mode) || BlobModes.TryGetValue("*", out mode) ? mode : "Never";
				}
			}
		}

		/// <summary>
		/// The address is "host:port"; the port defaults to 7624.
		/// </summary>
		public INDIServer(string address)
		{
			this.address = address;
		}

		public bool Active { get; private set; }

		public void AddDriver(INDIClient driver)
		{
			lock (drivers)
			{
				if (drivers.Contains(driver))
				{
					return;
				}
				drivers.Add(driver);
			}
			driver.Defined += OnDefined;
			driver.Updated += OnUpdated;
			driver.Deleted += OnDeleted;
		}

		public void RemoveDriver(INDIClient driver)
		{
			lock (drivers)
			{
				drivers.Remove(driver);
			}
			driver.Defined -= OnDefined;
			driver.Updated -= OnUpdated;
			driver.Deleted -= OnDeleted;
		}

		public void Start()
		{
			string[] parts = address.Split(':');
			int port = parts.Length > 1 ? int.Parse(parts[1]) : 7624;
			IPAddress host;
			if (!IPAddress.TryParse(parts[0], out host))
			{
				host = Dns.GetHostAddresses(parts[0]).First(a => a.AddressFamily == AddressFamily.InterNetwork);
			}
			listener = new TcpListener(host, port);
			listener.Start();
			Active = true;
			Thread accept = new Thread(() => Accept(listener));
			accept.IsBackground = true;
			accept.Name = "INDI server " + address;
			accept.Start();
		}

		/// <summary>
		/// Closes the listener and every connection, so the port is free again.
		/// </summary>
		public void Stop()
		{
			Active = false;
			if (listener != null)
			{
				listener.Stop();
			}
			foreach (Connection connection in Connections())
			{
				Close(connection);
			}
		}

		private Connection[] Connections()
		{
			lock (connections)
			{
				return connections.ToArray();
			}
		}

		private INDIClient[] Drivers()
		{
			lock (drivers)
			{
				return drivers.ToArray();
			}
		}

		private void Accept(TcpListener source)
		{
			while (Active)
			{
				try
				{
					TcpClient tcp = source.AcceptTcpClient();
					Connection connection = new Connection { Tcp = tcp, Stream = tcp.GetStream() };
					lock (connections)
					{
						connections.Add(connection);
					}
					Thread reader = new Thread(() => Serve(connection));
					reader.IsBackground = true;
					reader.Start();
				}
				catch (Exception)
				{
					// The listener was stopped.
					return;
				}
			}
		}

		private void Serve(Connection connection)
		{
			try
			{
				INDIStream.Read(connection.Stream, message => Handle(connection, message));
			}
			catch (Exception)
			{
			}
			Close(connection);
		}

		private void Close(Connection connection)
		{
			lock (connections)
			{
				connections.Remove(connection);
			}
			connection.Tcp.Close();
		}

		private void Send(Connection connection, XElement message)
		{
			try
			{
				INDIStream.Write(connection.Stream, message, connection.WriteLock);
			}
			catch (Exception)
			{
				Close(connection);
			}
		}

		private void Handle(Connection connection, XElement message)
		{
			string tag = message.Name.LocalName;
			string deviceName = (string)message.Attribute("device");
			string vectorName = (string)message.Attribute("name");
			if (tag == "getProperties")
			{
				foreach (INDIClient driver in Drivers())
				{
					foreach (string name in driver.DeviceNames.Where(d => deviceName == null || d == deviceName))
					{
						INDIDevice device = driver.GetDevice(name);
						foreach (IVector vector in device == null ? new IVector[0] : device.Vectors)
						{
							if (vectorName == null || vector.Name == vectorName)
							{
								Send(connection, vector.ToXml("def"));
							}
						}
					}
				}
			}
			else if (tag == "enableBLOB")
			{
				lock (connection.BlobModes)
				{
					connection.BlobModes[deviceName ?? "*"] = message.Value.Trim();
				}
			}
			else if (tag.StartsWith("new") && tag.EndsWith("Vector"))
			{
				foreach (INDIClient driver in Drivers())
				{
					INDIDevice device = driver.GetDevice(deviceName);
					IVector vector = device == null ? null : device.GetVector(vectorName);
					if (vector != null && tag == "new" + vector.Kind + "Vector")
					{
						foreach (XElement element in message.Elements())
						{
							vector.Apply(element);
						}
						vector.State = "Ok";
						driver.OnNewValues(vector);
						driver.OnUpdated(vector);
					}
				}
			}
		}

		private void OnDefined(object sender, VectorEventArgs e)
		{
			Broadcast(e.Vector.ToXml("def"), e.Device, false);
		}

		private void OnUpdated(object sender, VectorEventArgs e)
		{
			Broadcast(e.Vector.ToXml("set"), e.Device, e.Vector is IBlobVector);
		}

		private void OnDeleted(object sender, VectorEventArgs e)
		{
			Broadcast(new XElement("delProperty", new XAttribute("device", e.Device)), e.Device, false);
		}

		/// <summary>
		/// A BLOB goes only to the clients that enabled BLOBs for its device, anything else only to
		/// those that did not ask for BLOBs alone.
		/// </summary>
		private void Broadcast(XElement message, string device, bool blob)
		{
			if (!Active)
			{
				return;
			}
			foreach (Connection connection in Connections())
			{
				string mode = connection.BlobMode(device);
				if (blob ? mode != "Never" : mode != "Only")
				{
					Send(connection, message);
				}
			}
		}
	}
}

// Stand-in for the Windows management (WMI) classes of System.Management, which Mono leaves
// unimplemented. It answers the two queries the program makes, a processor's id and a logical
// disk's volume serial, with values read from this machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
	public class ManagementClass
	{
		private readonly string className;

		public ManagementClass(string path)
		{
			className = path.ToLowerInvariant();
		}

		public ManagementObjectCollection GetInstances()
		{
			List<ManagementObject> instances = new List<ManagementObject>();
			if (className == "win32_processor")
			{
				ManagementObject processor = new ManagementObject(className);
				processor.Properties.Add("processorID", ProcessorId());
				instances.Add(processor);
			}
			return new ManagementObjectCollection(instances);
		}

		/// <summary>
		/// The processor's identifying lines of /proc/cpuinfo, hashed to 16 hex digits.
		/// </summary>
		private static string ProcessorId()
		{
			string text = File.Exists("/proc/cpuinfo") ? File.ReadAllText("/proc/cpuinfo") : Environment.ProcessorCount.ToString();
			string identity = string.Join("\n", text.Split('\n').Where(line => line.StartsWith("vendor_id") || line.StartsWith("model") || line.StartsWith("CPU implementer") || line.StartsWith("CPU part") || line.StartsWith("CPU variant")).Distinct());
			ulong hash = 14695981039346656037UL;
			foreach (char c in identity)
			{
				hash = (hash ^ c) * 1099511628211UL;
			}
			return hash.ToString("X16");
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> items;

		internal ManagementObjectCollection(List<ManagementObject> items)
		{
			this.items = items;
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	public class ManagementObject
	{
		private readonly string path;

		public PropertyDataCollection Properties = new PropertyDataCollection();

		public ManagementObject(string path)
		{
			this.path = path;
		}

		/// <summary>
		/// Fills a win32_logicaldisk object's VolumeSerialNumber from this machine's id.
		/// </summary>
		public void Get()
		{
			if (path.ToLowerInvariant().StartsWith("win32_logicaldisk"))
			{
				string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
				Properties.Add("VolumeSerialNumber", id.Length > 8 ? id.Substring(0, 8).ToUpperInvariant() : id);
			}
		}

		public object this[string name]
		{
			get { return Properties[name].Value; }
		}
	}

	public class PropertyDataCollection
	{
		private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

		internal void Add(string name, object value)
		{
			properties[name] = new PropertyData { Value = value };
		}

		public PropertyData this[string name]
		{
			get { return properties[name]; }
		}
	}

	public class PropertyData
	{
		public object Value { get; internal set; }
	}
}

// Part of a small implementation of the INDI protocol (XML over TCP), written for this program
// because no package registry serves an INDI library for .NET: the properties (number, switch,
// text and BLOB vectors), the devices that hold them, and their XML form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace INDI
{
	public class INDINumber
	{
		public string name, label, format;
		public double min, max, step, value;

		public INDINumber(string name, string label, string format, double min, double max, double step, double value)
		{
			this.name = name;
			this.label = label;
			this.format = format;
			this.min = min;
			this.max = max;
			this.step = step;
			this.value = value;
		}
	}

	public class INDISwitch
	{
		public string name, label;
		public bool value;

		public INDISwitch(string name, string label, bool value)
		{
			this.name = name;
			this.label = label;
			this.value = value;
		}
	}

	public class INDIText
	{
		public string name, label, value;

		public INDIText(string name, string label, string value)
		{
			this.name = name;
			this.label = label;
			this.value = value;
		}
	}

	public class INDIBlob
	{
		public string name, label, format;
		public byte[] value;
		public int size;

		public INDIBlob(string name, string label, string format, byte[] value, int size)
		{
			this.name = name;
			this.label = label;
			this.format = format;
			this.value = value;
			this.size = size;
		}
	}

	/// <summary>
	/// A named property of a device. Kind is the word INDI uses in its element names (Number,
	/// Switch, Text, BLOB); the defXxxVector and setXxxVector messages are built from it.
	/// </summary>
	public abstract class IVector
	{
		public string Device, Name, Label, Group, Perm, Rule;
		public string State = "Idle";

		protected IVector(string device, string name, string label, string group, string perm, string rule)
		{
			Device = device;
			Name = name;
			Label = label;
			Group = group;
			Perm = perm;
			Rule = rule;
		}

		public abstract string Kind { get; }

		/// <summary>
		/// The element names and values as they travel in a newXxxVector or setXxxVector.
		/// </summary>
		internal abstract IEnumerable<XElement> Elements(bool definition);

		/// <summary>
		/// Takes the value of one element of a message; unknown names are ignored.
		/// </summary>
		internal abstract void Apply(XElement element);

		public XElement ToXml(string prefix)
		{
			bool definition = prefix == "def";
			XElement vector = new XElement(prefix + Kind + "Vector", new XAttribute("device", Device), new XAttribute("name", Name), new XAttribute("state", State));
			if (definition)
			{
				vector.Add(new XAttribute("label", Label ?? Name), new XAttribute("group", Group ?? ""), new XAttribute("perm", Perm ?? "rw"), new XAttribute("timeout", "60"));
				if (Kind == "Switch")
				{
					vector.Add(new XAttribute("rule", string.IsNullOrEmpty(Rule) ? "OneOfMany" : Rule));
				}
			}
			vector.Add(Elements(definition));
			return vector;
		}

		internal static string Format(double value)
		{
			return value.ToString("R", CultureInfo.InvariantCulture);
		}

		internal static double Parse(string text)
		{
			double value;
			// A text that does not parse leaves value at 0, and only the invariant floating-point
			// form is read; the INDI protocol also allows sexagesimal numbers such as 12:30:00,
			// which this stub turns into 0.
			double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
			return value;
		}
	}

	public class INumberVector : IVector
	{
		public List<INDINumber> Values;

		public INumberVector(string device, string name, string label, string group, string perm, string rule, List<INDINumber> values)
			: base(device, name, label, group, perm, rule)
		{
			Values = values;
		}

		public override string Kind { get { return "Number"; } }

		internal override IEnumerable<XElement> Elements(bool definition)
		{
			return Values.Select(n => definition
				? new XElement("defNumber", new XAttribute("name", n.name), new XAttribute("label", n.label ?? n.name), new XAttribute("format", n.format ?? "%g"), new XAttribute("min", Format(n.min)), new XAttribute("max", Format(n.max)), new XAttribute("step", Format(n.step)), Format(n.value))
				: new XElement("oneNumber", new XAttribute("name", n.name), Format(n.value)));
		}

		internal override void Apply(XElement element)
		{
			INDINumber number = Values.FirstOrDefault(n => n.name == (string)element.Attribute("name"));
			if (number != null)
			{
				number.value = Parse(element.Value);
			}
		}
	}

	public class ISwitchVector : IVector
	{
		public List<INDISwitch> Values;

		public ISwitchVector(string device, string name, string label, string group, string perm, string rule, List<INDISwitch> values)
			: base(device, name, label, group, perm, rule)
		{
			Values = values;
		}

		public override string Kind { get { return "Switch"; } }

		internal override IEnumerable<XElement> Elements(bool definition)
		{
			return Values.Select(s => new XElement(definition ? "defSwitch" : "oneSwitch", new XAttribute("name", s.name), definition ? new XAttribute("label", s.label ?? s.name) : null, s.value ? "On" : "Off"));
		}

		internal override void Apply(XElement element)
		{
			INDISwitch item = Values.FirstOrDefault(s => s.name == (string)element.Attribute("name"));
			if (item != null)
			{
				item.value = element.Value.Trim() == "On";
				// In a OneOfMany vector, turning one switch on turns the others off.
				if (item.value && Rule == "OneOfMany")
				{
					foreach (INDISwitch other in Values.Where(s => s != item))
					{
						other.value = false;
					}
				}
			}
		}
	}

	public class ITextVector : IVector
	{
		public List<INDIText> Values;

		public ITextVector(string device, string name, string label, string group, string perm, string rule, List<INDIText> values)
			: base(device, name, label, group, perm, rule)
		{
			Values = values;
		}

		public override string Kind { get { return "Text"; } }

		internal override IEnumerable<XElement> Elements(bool definition)
		{
			return Values.Select(t => new XElement(definition ? "defText" : "oneText", new XAttribute("name", t.name), definition ? new XAttribute("label", t.label ?? t.name) : null, t.value ?? ""));
		}

		internal override void Apply(XElement element)
		{
			INDIText text = Values.FirstOrDefault(t => t.name == (string)element.Attribute("name"));
			if (text != null)
			{
				text.value = element.Value.Trim();
			}
		}
	}

	public class IBlobVector : IVector
	{
		public List<INDIBlob> Values;

		public IBlobVector(string device, string name, string label, string group, string perm, string rule, List<INDIBlob> values)
			: base(device, name, label, group, perm, rule)
		{
			Values = values;
		}

		public override string Kind { get { return "BLOB"; } }

		internal override IEnumerable<XElement> Elements(bool definition)
		{
			return Values.Select(b => definition
				? new XElement("defBLOB", new XAttribute("name", b.name), new XAttribute("label", b.label ?? b.name))
				: new XElement("oneBLOB", new XAttribute("name", b.name), new XAttribute("size", b.size), new XAttribute("format", b.format ?? ""), Convert.ToBase64String(b.value ?? new byte[0])));
		}

		internal override void Apply(XElement element)
		{
			INDIBlob blob = Values.FirstOrDefault(b => b.name == (string)element.Attribute("name"));
			if (blob != null)
			{
				blob.format = (string)element.Attribute("format") ?? blob.format;
				blob.value = Convert.FromBase64String(element.Value.Trim());
				// Size becomes the decoded byte count, and the message's size attribute is not
				// read; in the INDI protocol that attribute gives the uncompressed size, so for .z
				// data the two differ.
				blob.size = blob.value.Length;
			}
		}
	}

	/// <summary>
	/// A device and its properties. Changes made through it are reported to the client that holds
	/// it, so a server serving that client can pass them on.
	/// </summary>
	public class INDIDevice
	{
		public string Name;
		private readonly INDIClient owner;
		private readonly Dictionary<string, IVector> vectors = new Dictionary<string, IVector>();

		internal INDIDevice(string name, INDIClient owner)
		{
			Name = name;
			this.owner = owner;
		}

		public IVector[] Vectors
		{
			get { lock (vectors) { return vectors.Values.ToArray(); } }
		}

		public IVector GetVector(string name)
		{
			lock (vectors)
			{
				IVector vector;
				return vectors.TryGetValue(name, out vector) ? vector : null;
			}
		}

		public void AddVector(IVector vector)
		{
			lock (vectors)
			{
				vectors[vector.Name] = vector;
			}
			owner.OnDefined(vector);
		}

		public void AddNumberVector(INumberVector vector) { AddVector(vector); }

		public void AddSwitchVector(ISwitchVector vector) { AddVector(vector); }

		public void AddTextVector(ITextVector vector) { AddVector(vector); }

		public void AddBlobVector(IBlobVector vector) { AddVector(vector); }

		internal void RemoveVector(string name)
		{
			lock (vectors)
			{
				vectors.Remove(name);
			}
		}

		public INDINumber GetNumber(string vector, string element)
		{
			INumberVector numbers = GetVector(vector) as INumberVector;
			return numbers == null ? null : numbers.Values.FirstOrDefault(n => n.name == element);
		}

		public INDISwitch GetSwitch(string vector, string element)
		{
			ISwitchVector switches = GetVector(vector) as ISwitchVector;
			return switches == null ? null : switches.Values.FirstOrDefault(s => s.name == element);
		}

		public INDIText GetText(string vector, string element)
		{
			ITextVector texts = GetVector(vector) as ITextVector;
			return texts == null ? null : texts.Values.FirstOrDefault(t => t.name == element);
		}

		public void SetNumber(string vector, string element, double value)
		{
			INDINumber number = GetNumber(vector, element);
			if (number != null)
			{
				number.value = value;
				owner.OnUpdated(GetVector(vector));
			}
		}

		public void SetBlob(string vector, string element, byte[] value)
		{
			IBlobVector blobs = GetVector(vector) as IBlobVector;
			INDIBlob blob = blobs == null ? null : blobs.Values.FirstOrDefault(b => b.name == element);
			if (blob != null)
			{
				blob.value = value;
				blob.size = value.Length;
				blobs.State = "Ok";
				owner.OnUpdated(blobs);
			}
		}
	}

	public class IsNewNumberEventArgs : EventArgs
	{
		public INumberVector Vector;

		public IsNewNumberEventArgs(INumberVector vector)
		{
			Vector = vector;
		}
	}

	public class IsNewSwitchEventArgs : EventArgs
	{
		public ISwitchVector Vector;

		public IsNewSwitchEventArgs(ISwitchVector vector)
		{
			Vector = vector;
		}
	}

	public class VectorEventArgs : EventArgs
	{
		public IVector Vector;
		/// <summary>
		/// The device, for a deleted device, which has no vector.
		/// </summary>
		public string Device;

		public VectorEventArgs(IVector vector)
		{
			Vector = vector;
			Device = vector == null ? null : vector.Device;
		}
	}
}

using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace MiraTo.Profile
{
	/// <summary>
	/// Named values grouped in sections. A missing section or key gives the default.
	/// </summary>
	public abstract class Profile
	{
		public abstract string GetValue(string section, string key, string defaultValue);

		public abstract void SetValue(string section, string key, string value);

		public int GetValue(string section, string key, int defaultValue)
		{
			int value;
			string s = GetValue(section, key, (string)null);
			return (s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) ? value : defaultValue;
		}

		public void SetValue(string section, string key, int value)
		{
			SetValue(section, key, value.ToString(CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// A profile kept in an XML file: &lt;profile&gt;&lt;section name=".."&gt;&lt;entry name=".." value=".."/&gt;.
	/// Every SetValue writes the file.
	/// </summary>
	public class Xml : Profile
	{
		private readonly string path;

		public Xml(string path)
		{
			this.path = path;
		}

		public override string GetValue(string section, string key, string defaultValue)
		{
			XmlElement entry = Find(Load(), section, key, false);
			return entry != null ? entry.GetAttribute("value") : defaultValue;
		}

		public override void SetValue(string section, string key, string value)
		{
			XmlDocument doc = Load();
			Find(doc, section, key, true).SetAttribute("value", value ?? "");
			doc.Save(path);
		}

		private XmlDocument Load()
		{
			XmlDocument doc = new XmlDocument();
			try
			{
				if (File.Exists(path)) doc.Load(path);
			}
			catch (XmlException)
			{
				doc = new XmlDocument();
			}
			if (doc.DocumentElement == null) doc.AppendChild(doc.CreateElement("profile"));
			return doc;
		}

		private static XmlElement Find(XmlDocument doc, string section, string key, bool create)
		{
			XmlElement sec = Child(doc.DocumentElement, "section", section, create);
			return sec == null ? null : Child(sec, "entry", key, create);
		}

		private static XmlElement Child(XmlElement parent, string tag, string name, bool create)
		{
			foreach (XmlNode n in parent.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if (e != null && e.Name == tag && e.GetAttribute("name") == name) return e;
			}
			if (!create) return null;
			XmlElement made = parent.OwnerDocument.CreateElement(tag);
			made.SetAttribute("name", name);
			parent.AppendChild(made);
			return made;
		}
	}
}

// Stand-in for the WinNT provider of System.DirectoryServices, which is Windows itself and does
// not exist under Mono. It serves one stand-in computer, read from the plain text file that the
// environment variable WINDOWS_STANDIN_COMPUTER names; see stubs/computer.txt for its form. Only
// the members that src/Shared calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices
{
	/// <summary>
	/// The computer, or one user, group or service of it.
	/// </summary>
	public class DirectoryEntry : IDisposable
	{
		private static readonly Dictionary<string, string> SchemaClassNames = new Dictionary<string, string>()
		{
			{ "user", "User" },
			{ "group", "Group" },
			{ "service", "Service" }
		};

		/// <summary>
		/// Every line of the computer file, split at '|'.
		/// </summary>
		private readonly string[][] computer;

		/// <summary>
		/// The computer file's line of this entry; null for the computer itself.
		/// </summary>
		private readonly string[] line;

		/// <summary>
		/// Binds the stand-in computer; the path, "WinNT://&lt;machine&gt;,computer", names it.
		/// </summary>
		public DirectoryEntry(string path)
		{
			computer = File.ReadAllLines(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_COMPUTER"))
				.Where(l => l.Trim() != "" && !l.StartsWith("#"))
				.Select(l => l.Split('|')).ToArray();
			Name = path;
			SchemaClassName = "Computer";
			Properties = new PropertyCollection();
		}

		/// <summary>
		/// Binds an object that <see cref="Invoke"/> returned.
		/// </summary>
		public DirectoryEntry(object adsObject)
		{
			var other = (DirectoryEntry)adsObject;
			computer = other.computer;
			line = other.line;
			Name = other.Name;
			SchemaClassName = other.SchemaClassName;
			Properties = other.Properties;
		}

		private DirectoryEntry(string[][] computer, string[] line)
		{
			this.computer = computer;
			this.line = line;
			Name = line[1];
			SchemaClassName = SchemaClassNames[line[0]];
			Properties = new PropertyCollection();
			Properties.Add("Name", Name);
			// user|name|flags|SID|groups, group|name|SID, service|name|display name|account|path
			switch (line[0])
			{
				case "user":
					AddField("UserFlags", 2, f => f.StartsWith("0x") ? Convert.ToInt32(f, 16) : int.Parse(f));
					AddField("ObjectSid", 3, BinarySid);
					break;
				case "group":
					AddField("ObjectSid", 2, BinarySid);
					break;
				case "service":
					AddField("DisplayName", 2, f => f);
					AddField("ServiceAccountName", 3, f => f);
					AddField("Path", 4, f => f);
					break;
			}
		}

		public string Name { get; }

		public string SchemaClassName { get; }

		public PropertyCollection Properties { get; }

		/// <summary>
		/// The users, groups and services of the computer.
		/// </summary>
		public IEnumerable<DirectoryEntry> Children
		{
			get
			{
				return computer.Where(l => l.Length > 1 && SchemaClassNames.ContainsKey(l[0]))
					.Select(l => new DirectoryEntry(computer, l)).ToList();
			}
		}

		/// <summary>
		/// Calls a method of the entry; only a user's "Groups" is known, which gives the user's
		/// groups.
		/// </summary>
		public object Invoke(string methodName, params object[] args)
		{
			if (!"Groups".Equals(methodName, StringComparison.OrdinalIgnoreCase) || SchemaClassName != "User")
				throw new NotSupportedException($"{SchemaClassName} has no method \"{methodName}\".");
			var names = line.Length > 4 ? line[4].Split(',').Select(n => n.Trim()) : Enumerable.Empty<string>();
			return computer.Where(l => l[0] == "group" && l.Length > 1 && names.Contains(l[1], StringComparer.OrdinalIgnoreCase))
				.Select(l => (object)new DirectoryEntry(computer, l)).ToList();
		}

		public void Dispose()
		{ }

		private void AddField(string propertyName, int index, Func<string, object> convert)
		{
			if (index < line.Length)
				Properties.Add(propertyName, convert(line[index].Trim()));
		}

		private static object BinarySid(string sid)
		{
			var identifier = new SecurityIdentifier(sid);
			var binary = new byte[identifier.BinaryLength];
			identifier.GetBinaryForm(binary, 0);
			return binary;
		}
	}

	/// <summary>
	/// The properties of an entry by name, ignoring case.
	/// </summary>
	public class PropertyCollection
	{
		private readonly Dictionary<string, PropertyValueCollection> properties =
			new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

		public bool Contains(string propertyName)
		{
			return properties.ContainsKey(propertyName);
		}

		/// <summary>
		/// The values of a property, none where the entry does not have it.
		/// </summary>
		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				PropertyValueCollection values;
				return properties.TryGetValue(propertyName, out values) ? values : new PropertyValueCollection();
			}
		}

		internal void Add(string propertyName, object value)
		{
			if (!properties.ContainsKey(propertyName))
				properties[propertyName] = new PropertyValueCollection();
			properties[propertyName].Values.Add(value);
		}
	}

	/// <summary>
	/// The values of one property.
	/// </summary>
	public class PropertyValueCollection
	{
		internal readonly List<object> Values = new List<object>();

		public int Count
		{
			get { return Values.Count; }
		}

		/// <summary>
		/// The one value, null for none, or all of them as an array.
		/// </summary>
		public object Value
		{
			get { return Values.Count == 0 ? null : Values.Count == 1 ? Values[0] : Values.ToArray(); }
		}
	}
}

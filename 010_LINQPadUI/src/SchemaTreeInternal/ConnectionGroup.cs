/*
 * Keeps named groups of connection IDs in one shared static list that persists to an XML file.
 * LoadFromDisk replaces the list's contents with what the file holds, SaveToDisk writes the
 * current list sorted by group name, and CreateLookup flattens it into an ID-to-name map. The file
 * path is worked out once and cached.
 */
using System.Text.RegularExpressions;

#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml.Linq;
using LINQPad;
using LINQPad.UI;

namespace LINQPad.UI.SchemaTreeInternal
{
	record ConnectionGroup(string GroupName, List<Guid> ConnectionIDs)
	{
		public static readonly List<ConnectionGroup> Groups = new List<ConnectionGroup>();

		/// <summary>
		/// Redeclared with a setter so a group can be renamed in place without rebuilding the
		/// record.
		/// </summary>
		public string GroupName { get; set; } = GroupName;

		static string? _filePath;

		static string FilePath
		{
			get
			{
				if (_filePath != null) return _filePath;

				_filePath = Path.Combine(Settings.LINQPadDataFolder, "ConnectionGroups.xml");
				// If the file is absent from the data folder, the user data folder is used
				// instead. That choice is cached even when neither file exists, so later saves
				// write there.
				if (!File.Exists(_filePath)) _filePath = Path.Combine(SpecialFolders.UserDataLINQPad, "ConnectionGroups.xml");

				return _filePath;
			}
		}

		public static void LoadFromDisk()
		{
			Groups.Clear();

			var doc = File.Exists(FilePath) ? Retry.LocalFileIO(() => XElement.Load(FilePath), 3) : null;
			if (doc == null) return;

			foreach (var groupEle in doc.Elements("Group"))
			{
				var name = groupEle.Attribute("Name")?.Value;
				if(string.IsNullOrEmpty(name)) continue;

				// IDs that fail to parse become Guid.Empty and are dropped. A group left with no
				// valid IDs is skipped on the next line.
				var ids = groupEle.Elements("ConnectionID").Select(x => Guid.TryParse(x.Value, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToList();
				if(ids.Count > 0) Groups.Add(new ConnectionGroup(name, ids));
			}
		}

		public static void SaveToDisk()
		{
			var doc = new XElement(
				"ConnectionGroups",
				Groups.OrderBy(x => x.GroupName).Select(g => new XElement("Group", new XAttribute("Name", g.GroupName), g.ConnectionIDs.Select(id => new XElement("ConnectionID", id))))
			);

			Retry.LocalFileIO(() => doc.Save(FilePath), 3);
		}

		public static IDictionary<Guid, string> CreateLookup()
		{
			var result = new Dictionary<Guid,string>();
			foreach(var group in Groups)
				foreach(var id in group.ConnectionIDs) result[id] = group.GroupName;

			return result;
		}
	}
}

/*
 * Models one NuGet package source that is loaded from and saved back to an XML "Source" element,
 * and raises PropertyChanged when Index or Enabled changes. A source stored under the name
 * "(default)" takes its name and URI from NuGetOptions, and is written back under that marker.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;

namespace LINQPad
{
	public class NuGetSourceItem : INotifyPropertyChanged
	{
		public string Name { get; private set; }
		public string Uri  { get; private set; }
		
		int _index;
	  	public int Index 
		{ 
			get { return _index; } 
			// PropertyChanged fires with a null property name, and only when the new value differs
			// from the old one.
			set { var different = _index != value; _index = value; if (different) InvokePropChanged(); }
		}
		
		bool _enabled = true;
	 	public bool Enabled
		{ 
			get { return _enabled; }
			set { var different = _enabled != value; _enabled = value; if (different) InvokePropChanged(); }
		}
	
		public override string ToString() => Name;
		
		/// <summary>
		/// Index is zero-based, so Index 0 shows as "1.".
		/// </summary>
		public string DisplayIndex => Index + 1 + ".";

		public event PropertyChangedEventHandler PropertyChanged = delegate {	};

		protected void InvokePropChanged(string name = null) => PropertyChanged(this, new PropertyChangedEventArgs(name));

		public NuGetSourceItem(int i, XElement e)
		{
			var name = (string) e.Attribute("Name");
			// A missing Enabled attribute casts to null, so the source stays enabled.
			Enabled = (bool?) e.Attribute("Enabled") ?? true;

			if (name == "(default)")
			{
				Name = NuGetInterop.NuGetOptions.DefaultSourceName;
				Uri  = NuGetInterop.NuGetOptions.DefaultSourceUri;
			}
			else
			{
				Name = name;
				Uri  = (string) e.Attribute("URI");
			}
			
			Index = i;
	   }
	   	
		public NuGetSourceItem(int index, string name, string uri)
		{
			Index = index;
			Name = name;
			Uri  = uri;
		}

		public bool IsValid()
		{
			if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(Uri)) return false;
			
			// A URI that System.Uri cannot parse makes the item invalid.
			try { new System.Uri(Uri); } 
			catch { return false; }
			
			return true;
		}
		
		/// <summary>
		/// XElement skips null content, so the default source gets no URI attribute, and Enabled is
		/// written only when it is false.
		/// </summary>
		public XElement ToXElement() => new XElement("Source",
			new XAttribute("Name", Name == NuGetInterop.NuGetOptions.DefaultSourceName ? "(default)" : Name),
			Name == NuGetInterop.NuGetOptions.DefaultSourceName ? null : new XAttribute("URI", Uri),
			Enabled ? null : new XAttribute("Enabled", false)
		);
	}
}

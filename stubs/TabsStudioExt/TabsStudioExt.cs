// A stand-in for the host's extension API, not the host: only the members that SingleRow calls,
// with no host logic. The host creates and fills these objects and raises the engine's events.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using EnvDTE80;

namespace TabsStudioExt
{
	public interface ITabsStudioAddin
	{
		void OnConnection(ITabsStudioEngine engine, DTE2 dte);
		void OnDisconnection();
	}

	public interface IStyler
	{
		string GetNamespacesForResourceDictionary();
	}

	public interface IConfigurable
	{
		void Configure(Window parent);
	}

	public interface ITabsStudioEngine
	{
		event EventHandler Initialize;
		event EventHandler<TabsEventArgs> TabsCreated;
		event EventHandler<TabsEventArgs> TabsDestroyed;
		event EventHandler<TabEventArgs> TabCreated;
		event EventHandler<TabEventArgs> TabDestroyed;
		event EventHandler<TabExtensionEventArgs> TabExtensionCreated;
		event EventHandler<TabExtensionEventArgs> TabExtensionDestroyed;

		string GetAddinSettingsDirectory();
		void UpdatePresentationStyles(string name, Presentation presentation);
		IEnumerable<Tabs> GetTabs();
	}

	public class Tabs
	{
		public Panel TabPanel2 { get; set; }
		public List<Tab> TabList { get; set; }
	}

	public class Tab
	{
		public TabItem TabItem { get; set; }
		public TitleManager TitleManager { get; set; }
		public List<TabExtension> TabExtensions { get; set; }
	}

	public class TabExtension
	{
		public EnvDTE.Window Window { get; set; }
		public TitleManager TitleManager { get; set; }
		public bool IsExtensionActive { get; set; }
	}

	public class TitleManager
	{
		public string Title { get; set; }
	}

	public class TabsEventArgs : EventArgs
	{
		public Tabs Tabs { get; set; }
	}

	public class TabEventArgs : EventArgs
	{
		public Tabs Tabs { get; set; }
		public Tab Tab { get; set; }
	}

	public class TabExtensionEventArgs : EventArgs
	{
		public Tab Tab { get; set; }
		public TabExtension TabExtension { get; set; }
	}

	/// <summary>
	/// An add-in's presentation: its style (XAML that goes into the resource dictionary as it is),
	/// its usage (XAML kept for the user) and the Setters and Triggers of implicit styles by type.
	/// </summary>
	public class Presentation
	{
		public string Style { get; private set; }
		public string Usage { get; private set; }
		public Dictionary<string, PresentationStyle> Styles { get; private set; }

		public Presentation(string style_, string usage_)
		{
			Style = style_;
			Usage = usage_;
			Styles = new Dictionary<string, PresentationStyle>();
		}
	}

	public class PresentationStyle
	{
		public List<string> Setters { get; private set; }
		public List<string> Triggers { get; private set; }

		public PresentationStyle()
		{
			Setters = new List<string>();
			Triggers = new List<string>();
		}
	}
}

// Plays the host's part for SingleRow, and no more: a window with one tab group, an engine that
// raises the host's events, and the IDE's DTE2 and windows as proxies. It is not the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using EnvDTE80;
using TabsStudioExt;
using TabsStudioSingleRow;

namespace SingleRowExample
{
	/// <summary>
	/// The host's tab; IsTabSelected is true on the selected tab only.
	/// </summary>
	public class Tab : TabItem
	{
		/// <summary>
		/// Select sets this together with IsSelected on every tab in the panel. It has no metadata,
		/// so it defaults to false until the first Select.
		/// </summary>
		public static readonly DependencyProperty IsTabSelectedProperty =
			DependencyProperty.Register("IsTabSelected", typeof(bool), typeof(Tab));
	}

	/// <summary>
	/// The host's panel of a group's tabs, wrapping into rows.
	/// </summary>
	public class Tabs : WrapPanel
	{
	}

	/// <summary>
	/// Main places the tab panel inside this control, docked at the top of the window under the
	/// Options button.
	/// </summary>
	public class TabsHost : ContentControl
	{
	}

	/// <summary>
	/// DTE2 or EnvDTE.Window: Version answers "10.0", Activate runs activate, any other call throws
	/// NotSupportedException.
	/// </summary>
	internal class AutomationProxy : RealProxy
	{
		/// <summary>
		/// This callback runs on Activate. It is null for the DTE2 proxy, so Activate there falls
		/// through to NotSupportedException.
		/// </summary>
		private Action activate;

		/// <summary>
		/// RealProxy uses type_ as the type that GetTransparentProxy will implement, which lets the
		/// result be cast to DTE2 or EnvDTE.Window.
		/// </summary>
		public AutomationProxy(Type type_, Action activate_) : base(type_)
		{
			activate = activate_;
		}

		/// <summary>
		/// Every call on the transparent proxy arrives here as a message, matched by name, so
		/// reading the Version property comes in as get_Version.
		/// </summary>
		public override IMessage Invoke(IMessage message)
		{
			IMethodCallMessage call = (IMethodCallMessage) message;
			if (call.MethodName == "get_Version") {
				// The answer is the same for any proxied type, Window included, and carries no out
				// arguments.
				return new ReturnMessage("10.0", null, 0, call.LogicalCallContext, call);
			}
			if (call.MethodName == "Activate" && activate != null) {
				activate();
				return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
			}
			// A ReturnMessage built around an exception makes the transparent proxy throw it to
			// the caller, with the method name as the message.
			return new ReturnMessage(new NotSupportedException(call.MethodName), call);
		}
	}

	/// <summary>
	/// Serves one tab group and the add-in's styler. Open and Close raise the host's events with no
	/// null checks, so each of the seven events needs a handler before either is called.
	/// </summary>
	internal class Engine : ITabsStudioEngine
	{
		#region Fields

		private IStyler styler;
		private TabsStudioExt.Tabs tabs;

		#endregion

		public event EventHandler Initialize;
		public event EventHandler<TabsEventArgs> TabsCreated;
		public event EventHandler<TabsEventArgs> TabsDestroyed;
		public event EventHandler<TabEventArgs> TabCreated;
		public event EventHandler<TabEventArgs> TabDestroyed;
		public event EventHandler<TabExtensionEventArgs> TabExtensionCreated;
		public event EventHandler<TabExtensionEventArgs> TabExtensionDestroyed;

		public Engine(IStyler styler_, TabsStudioExt.Tabs tabs_)
		{
			styler = styler_;
			tabs = tabs_;
		}

		#region ITabsStudioEngine

		/// <summary>
		/// CreateDirectory does nothing if the folder already exists, so repeated calls return the
		/// same existing path.
		/// </summary>
		public string GetAddinSettingsDirectory()
		{
			string directory = Path.Combine(Environment.GetFolderPath(
				Environment.SpecialFolder.LocalApplicationData), "SingleRowExample");
			Directory.CreateDirectory(directory);
			return directory;
		}

		public IEnumerable<TabsStudioExt.Tabs> GetTabs()
		{
			return new TabsStudioExt.Tabs[] { tabs };
		}

		/// <summary>
		/// Builds a ResourceDictionary with the WPF prefixes, a TabsStudio prefix bound to this
		/// assembly and the styler's own declarations. The Style XAML goes in verbatim, then one
		/// implicit Style per Styles entry, keyed by TargetType. For example, key "Button" with one
		/// setter gives &lt;Style TargetType="Button"&gt;&lt;Setter
		/// .../&gt;&lt;Style.Triggers&gt;&lt;/Style.Triggers&gt;&lt;/Style&gt;.
		/// </summary>
		public void UpdatePresentationStyles(string name, Presentation presentation)
		{
			StringBuilder xaml = new StringBuilder("<ResourceDictionary" +
				" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"" +
				" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"" +
				" xmlns:TabsStudio=\"clr-namespace:SingleRowExample;assembly=SingleRowExample\" " +
				styler.GetNamespacesForResourceDictionary() + ">");
			xaml.Append(presentation.Style);
			foreach (KeyValuePair<string, PresentationStyle> style in presentation.Styles) {
				xaml.Append("<Style TargetType=\"" + style.Key + "\">" + string.Concat(style.Value.Setters) +
					"<Style.Triggers>" + string.Concat(style.Value.Triggers) + "</Style.Triggers></Style>");
			}
			xaml.Append("</ResourceDictionary>");
			// Each call merges one more dictionary, and a later merged dictionary wins on a
			// duplicate key. Application.Current must already exist, and malformed markup makes
			// XamlReader.Parse throw.
			Application.Current.Resources.MergedDictionaries.Add(
				(ResourceDictionary) XamlReader.Parse(xaml.ToString()));
		}
		#endregion

		#region Host events

		/// <summary>
		/// Handlers see Initialize, then TabsCreated, then each tab's extensions before that tab's
		/// TabCreated.
		/// </summary>
		public void Open()
		{
			Initialize(this, EventArgs.Empty);
			TabsCreated(this, new TabsEventArgs { Tabs = tabs });
			foreach (TabsStudioExt.Tab tab in tabs.TabList) {
				foreach (TabExtension extension in tab.TabExtensions) {
					TabExtensionCreated(this, new TabExtensionEventArgs { Tab = tab, TabExtension = extension });
				}
				TabCreated(this, new TabEventArgs { Tabs = tabs, Tab = tab });
			}
		}

		/// <summary>
		/// Runs in the reverse of Open's order, with extensions before their tab and TabsDestroyed
		/// last.
		/// </summary>
		public void Close()
		{
			foreach (TabsStudioExt.Tab tab in tabs.TabList) {
				foreach (TabExtension extension in tab.TabExtensions) {
					TabExtensionDestroyed(this, new TabExtensionEventArgs { Tab = tab, TabExtension = extension });
				}
				TabDestroyed(this, new TabEventArgs { Tabs = tabs, Tab = tab });
			}
			TabsDestroyed(this, new TabsEventArgs { Tabs = tabs });
		}
		#endregion
	}

	public static class Program
	{
		/// <summary>
		/// WPF requires an STA thread.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			Application application = new Application();
			Tabs panel = new Tabs();
			// The add-in reaches the WrapPanel through TabPanel2.
			TabsStudioExt.Tabs tabs = new TabsStudioExt.Tabs { TabPanel2 = panel,
				TabList = new List<TabsStudioExt.Tab>() };
			string[] titles = { "Form1", "Program.cs", "App_Config.xml", "README.md", "Settings.cs",
				"MainWindow.xaml", "Options.cs", "Resources.resx", "Startup.cs", "Utilities.cs",
				"Database.sql", "Layout.css" };
			foreach (string title in titles) {
				Tab tabItem = new Tab { Header = title };
				TabsStudioExt.Tab tab = new TabsStudioExt.Tab { TabItem = tabItem,
					TitleManager = new TitleManager { Title = title }, TabExtensions = new List<TabExtension>() };
				// Form1 gets two extensions, ".cs" and ".Designer.cs", each with its own window
				// proxy. Every other title gets one extension named after itself.
				string[] extensions = title == "Form1" ? new string[] { ".cs", ".Designer.cs" } : new string[] { title };
				foreach (string extension in extensions) {
					// Activate on this window selects the tab that owns the extension, since
					// tabItem is a new variable on each pass of the loop.
					AutomationProxy window = new AutomationProxy(typeof(EnvDTE.Window), () => Select(panel, tabItem));
					tab.TabExtensions.Add(new TabExtension { Window = (EnvDTE.Window) window.GetTransparentProxy(),
						TitleManager = new TitleManager { Title = extension }, IsExtensionActive = true });
				}
				// Clicking a tab activates its first active extension's window, which calls Select
				// through the proxy. Every extension is created active, so Find returns the first
				// one.
				tabItem.PreviewMouseLeftButtonDown += delegate {
					tab.TabExtensions.Find(extension => extension.IsExtensionActive).Window.Activate();
				};
				panel.Children.Add(tabItem);
				tabs.TabList.Add(tab);
			}
			// Selecting the first tab before connecting means the events raised by Open already
			// show a selected tab.
			Select(panel, (Tab) panel.Children[0]);

			SingleRow addin = new SingleRow();
			// The add-in serves as the engine's IStyler. Open comes after OnConnection, so any
			// handlers attached during connection receive every creation event.
			Engine engine = new Engine(addin, tabs);
			addin.OnConnection(engine, (DTE2) new AutomationProxy(typeof(DTE2), null).GetTransparentProxy());
			engine.Open();

			Window main = new Window { Title = "SingleRow example", Width = 400, Height = 300 };
			Button options = new Button { Content = "Options...", HorizontalAlignment = HorizontalAlignment.Left };
			options.Click += delegate { addin.Configure(main); };
			DockPanel.SetDock(options, Dock.Top);
			DockPanel content = new DockPanel();
			content.Children.Add(options);
			content.Children.Add(new TabsHost { Content = panel, VerticalAlignment = VerticalAlignment.Top });
			main.Content = content;
			// Destroy events are raised before OnDisconnection, mirroring the connect-then-open
			// order of startup.
			main.Closed += delegate {
				engine.Close();
				addin.OnDisconnection();
			};
			application.Run(main);
		}

		/// <summary>
		/// The foreach casts each child to Tab, so the panel must hold only Tab items.
		/// </summary>
		private static void Select(Panel panel, Tab selected)
		{
			foreach (Tab tab in panel.Children) {
				tab.IsSelected = tab == selected;
				tab.SetValue(Tab.IsTabSelectedProperty, tab == selected);
			}
		}
	}
}

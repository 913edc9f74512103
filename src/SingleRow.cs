/*
 * Keeps Tabs Studio tab panels within a configured number of rows by hiding least recently used
 * tabs and listing them behind a button. SingleRow hooks engine events, loads Options, installs
 * styles built from embedded XML and creates one TabsMonitor per panel, all sharing one Options
 * instance. Each TabsMonitor keeps a usage order, counts rows from tab positions and sets the
 * attached IsTabHidden and IsHiddenTabs flags the styles react to. HiddenTabs builds a menu of
 * flagged tabs, and HiddenStateSaver, created only for version 10.0, remembers hidden windows so
 * reopened tabs are hidden first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using EnvDTE;
using EnvDTE80;
using TabsStudioExt;

namespace TabsStudioSingleRow
{
	public class SingleRow : ITabsStudioAddin, IStyler, IConfigurable
	{
		#region Fields

		/// <summary>
		/// Static so TabsMonitor, HiddenTabs and HiddenStateSaver reach it through GetEngine; it is
		/// set in OnConnection and cleared in OnDisconnection, so those classes are only usable
		/// while connected.
		/// </summary>
		private static ITabsStudioEngine engine;
		private OptionsStorage storage;
		private Options options;
		private HiddenStateSaver stateSaver;
		private List<TabsMonitor> monitors;

		#endregion

		#region ITabsStudioAddin

		public void OnConnection(ITabsStudioEngine engine_, DTE2 dte)
		{
			// Stored before HiddenStateSaver is constructed below, because that constructor
			// subscribes through GetEngine.
			engine = engine_;

			storage = new OptionsStorage(engine.GetAddinSettingsDirectory());
			options = storage.Load();

			// Only a host reporting version 10.0 gets a state saver; otherwise stateSaver stays
			// null and monitors skip the saved-state check.
			if (dte.Version.Equals("10.0")) {
				stateSaver = new HiddenStateSaver();
			}

			monitors = new List<TabsMonitor>();

			engine.Initialize += OnInitialize;
			engine.TabsCreated += OnTabsCreated;
			engine.TabsDestroyed += OnTabsDestroyed;
		}

		public void OnDisconnection()
		{
			engine.Initialize -= OnInitialize;
			engine.TabsCreated -= OnTabsCreated;
			engine.TabsDestroyed -= OnTabsDestroyed;

			// Each monitor unsubscribes through GetEngine, so this must run before engine is
			// cleared.
			foreach (TabsMonitor monitor in monitors) {
				monitor.Close();
			}

			if (stateSaver != null) {
				stateSaver.Close();
			}

			engine = null;
		}
		#endregion

		#region IStyler

		public string GetNamespacesForResourceDictionary()
		{
			// Maps the TabsStudioSingleRow XAML prefix to this assembly so the resource dictionary
			// markup can name HiddenTabs and the attached Properties.
			return "xmlns:TabsStudioSingleRow=\"clr-namespace:TabsStudioSingleRow;assembly=SingleRow\"";
		}

		private void OnInitialize(object sender, EventArgs e)
		{
			UpdatePresentationStyle();
		}
		#endregion

		#region IConfigurable

		public void Configure(System.Windows.Window parent)
		{
			OptionsDialog dialog = new OptionsDialog(options);
			dialog.Owner = parent;
			dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// A cancelled dialog gives false or null; only a valid entry yields true, which saves
			// the options and makes every monitor recheck its rows against the new limit.
			if (dialog.ShowDialog().GetValueOrDefault()) {
				storage.Save(options);
				foreach (TabsMonitor monitor in monitors) {
					monitor.UpdateOptions();
				}
			}
		}
		#endregion

		#region Event functions

		private void OnTabsCreated(object sender, TabsEventArgs e)
		{
			// Every monitor receives the same Options instance, which is why Configure only has to
			// ask them to update.
			monitors.Add(new TabsMonitor(options, e.Tabs, stateSaver));
		}

		private void OnTabsDestroyed(object sender, TabsEventArgs e)
		{
			// Matched by panel; the loop breaks right after Remove, so the list is never changed
			// while enumeration continues.
			foreach (TabsMonitor monitor in monitors) {
				if (monitor.GetPanel() == e.Tabs.TabPanel2) {
					monitor.Close();
					monitors.Remove(monitor);
					break;
				}
			}
		}
		#endregion

		#region Misc.

  		private void UpdatePresentationStyle()
		{
			// Runs on engine Initialize; every fragment comes from an embedded resource, so an
			// unknown name throws inside LoadString before anything is registered.
			Presentation presentation = new Presentation(LoadString("HiddenTabsStyle.xml"),
				LoadString("HiddenTabsUsage.xml"));

			// Add style for TabsStudio:Tab which defines triggers for when the tab is hidden
			PresentationStyle tabStyle = new PresentationStyle();
			tabStyle.Triggers.Add(LoadString("TabTriggers.xml"));
			presentation.Styles.Add("TabsStudio:Tab", tabStyle);

			// Animate TabsStudio:Tabs changes in width and height
			PresentationStyle tabsStyle = new PresentationStyle();
			tabsStyle.Setters.Add(LoadString("TabsAnimation.xml"));
			presentation.Styles.Add("TabsStudio:Tabs", tabsStyle);

			// Modify TabsStudio:TabsHost template
			PresentationStyle tabsHostStyle = new PresentationStyle();
			tabsHostStyle.Setters.Add(LoadString("TabsHostTemplate.xml"));
			presentation.Styles.Add("TabsStudio:TabsHost", tabsHostStyle);

			// Update presentation styles
			engine.UpdatePresentationStyles("SingleRow", presentation);
		}

		public static ITabsStudioEngine GetEngine()
		{
			return engine;
		}

		private static string LoadString(string resource)
		{
			// Names are prefixed, so HiddenTabsStyle.xml is looked up as
			// SingleRow.Resources.HiddenTabsStyle.xml; an unknown name yields a null stream and
			// the StreamReader constructor throws.
			using (Stream stream = Assembly.GetExecutingAssembly().
				GetManifestResourceStream("SingleRow.Resources." + resource)) {
				using (StreamReader reader = new StreamReader(stream)) {
					return reader.ReadToEnd();
				}
			}
		}
		#endregion
	}

	/// <summary>
	/// Menu command that activates one captured window; CanExecute is always true, so the item is
	/// always enabled.
	/// </summary>
	internal class ActivateHiddenTabCommand : ICommand
	{
		private EnvDTE.Window w;

		public ActivateHiddenTabCommand(EnvDTE.Window w_)
		{
			w = w_;
		}

		public void Execute(object parameter)
		{
			w.Activate();
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event EventHandler CanExecuteChanged {
			// Method required but we never invoke it so it doesn't matter what we add or remove
			add { }
			remove { }
		}
 	}

	/// <summary>
	/// Tracks one panel: tabsUsageOrder runs from least recently used at index 0 to most recently
	/// used at the end, hiding takes from the front and showing from the back.
	/// </summary>
	internal class TabsMonitor
	{
		private Options options;
		private Panel panel;
		private HiddenStateSaver stateSaver;
		private List<TabItem> tabsUsageOrder;
		/// <summary>
		/// Watches the panel's ActualHeight, which changes when tabs wrap onto more or fewer rows.
		/// </summary>
		private DependencyPropertyDescriptor heightDescriptor;
		// IsTabSelected is an attached property defined by TabsStudio
		private DependencyPropertyDescriptor isTabSelectedDescriptor;

		public TabsMonitor(Options options_, Tabs tabs, HiddenStateSaver stateSaver_)
		{
			options = options_;
			panel = tabs.TabPanel2;
			stateSaver = stateSaver_;
			tabsUsageOrder = new List<TabItem>();
			heightDescriptor = DependencyPropertyDescriptor.
				FromProperty(FrameworkElement.ActualHeightProperty, typeof(FrameworkElement));
			heightDescriptor.AddValueChanged(panel, OnTabsHeightChanged);

			// These engine events fire for every panel, so each handler first filters on its own
			// panel.
			SingleRow.GetEngine().TabCreated += OnTabCreated;
			SingleRow.GetEngine().TabDestroyed += OnTabDestroyed;

			UpdateHiddenTabs();
		}

		public void Close()
		{
			SingleRow.GetEngine().TabCreated -= OnTabCreated;
			SingleRow.GetEngine().TabDestroyed -= OnTabDestroyed;

			heightDescriptor.RemoveValueChanged(panel, OnTabsHeightChanged);
		}

		public Panel GetPanel()
		{
			return panel;
		}

		public void UpdateOptions()
		{
			UpdateTabs();
		}

		private void OnTabCreated(object sender, TabEventArgs e)
		{
			if (e.Tabs.TabPanel2 != panel) return;

			// Resolved lazily from the first created tab's runtime type, since the attached
			// property is looked up by name on that type.
			if (isTabSelectedDescriptor == null) {
				isTabSelectedDescriptor =
					DependencyPropertyDescriptor.FromName("IsTabSelected", e.Tab.TabItem.GetType(),
						e.Tab.TabItem.GetType());
			}
			isTabSelectedDescriptor.AddValueChanged(e.Tab.TabItem, OnTabSelectedChanged);
			Properties.SetIsTabHidden(e.Tab.TabItem, false);
			// A tab whose first extension's window was recorded as hidden goes to the front,
			// making it the first to hide again; other tabs join as most recently used.
			if (stateSaver != null && stateSaver.IsHidden(e.Tab.TabExtensions[0].Window)) {
				tabsUsageOrder.Insert(0, e.Tab.TabItem);
			}
			else {
				tabsUsageOrder.Add(e.Tab.TabItem);
			}
			// Account for tabs that are already selected when they are created
			foreach (TabItem i in tabsUsageOrder) {
				if ((bool) isTabSelectedDescriptor.GetValue(i)) {
					// Moving the first selected tab to the end makes it most recently used;
					// breaking right after keeps the changed list from disturbing the enumeration.
					tabsUsageOrder.Remove(i);
					tabsUsageOrder.Add(i);
					break;
				}
			}
		}

		private void OnTabDestroyed(object sender, TabEventArgs e)
		{
			if (e.Tabs.TabPanel2 != panel) return;

			tabsUsageOrder.Remove(e.Tab.TabItem);
			isTabSelectedDescriptor.RemoveValueChanged(e.Tab.TabItem, OnTabSelectedChanged);
			// Closing a tab frees room, so the most recently used hidden tab is shown before the
			// panel flag is recomputed; a resulting height change lets UpdateTabs hide again if
			// needed.
			ShowNextTab();
			UpdateHiddenTabs();
		}

		private void OnTabSelectedChanged(object sender, EventArgs e)
		{
			// Only becoming selected matters: the tab is unhidden and moved to the end so it is
			// the last candidate for hiding.
			if ((bool) isTabSelectedDescriptor.GetValue(sender)) {
				TabItem tabItem = sender as TabItem;
				Properties.SetIsTabHidden(tabItem, false);
				tabsUsageOrder.Remove(tabItem);
				tabsUsageOrder.Add(tabItem);
				UpdateHiddenTabs();
			}
		}

		private void OnTabsHeightChanged(object sender, EventArgs e)
		{
			UpdateTabs();
		}

		private void UpdateTabs()
		{
			// Hides one tab per pass until rows fit or HideNextTab returns false, which ends the
			// loop even if rows still exceed the limit. With maxRows 1 and three rows, it hides
			// the least recently used tab, lays out, and recounts.
			while (GetNumberOfRows() > options.maxRows && HideNextTab()) {
				// Force an update to ensure the next time this function is executed we'll get the correct value
				panel.UpdateLayout();
			}
		}

		/// <summary>
		/// Walks visible tabs in child order and adds a row each time a tab's top, relative to the
		/// panel minus its top margin, differs from the previous one; tops 0, 0, 24, 24 give 2.
		/// Hidden tabs are skipped and an empty panel gives 0.
		/// </summary>
		private uint GetNumberOfRows()
		{
			if (panel.Children.Count == 0) {
				return 0;
			}

			uint rows = 0;
			double lastTop = 0;
			foreach (TabItem tabItem in panel.Children) {
				if (Properties.GetIsTabHidden(tabItem)) continue;

				double top = tabItem.TranslatePoint(new Point(0, 0), panel).Y - tabItem.Margin.Top;
				// The rows == 0 test counts the first visible tab even when its top equals the
				// initial lastTop of 0.
				if (rows == 0 || top != lastTop) {
					rows += 1;
					lastTop = top;
				}
			}

			return rows;
		}

		private bool HideNextTab()
		{
			// Hides the first visible tab in usage order, the least recently used, and returns
			// false when every tracked tab is already hidden.
			foreach (TabItem tabItem in tabsUsageOrder) {
				if (!Properties.GetIsTabHidden(tabItem)) {
					Properties.SetIsTabHidden(tabItem, true);
					UpdateHiddenTabs();
					return true;
				}
			}

			return false;
		}

		private void ShowNextTab()
		{
			// Find the most recently used hidden tab
			for (int i = tabsUsageOrder.Count - 1; i >= 0; i -= 1) {
				TabItem tabItem = tabsUsageOrder[i];
				// Unhides just one tab and leaves IsHiddenTabs alone, so callers follow with
				// UpdateHiddenTabs.
				if (Properties.GetIsTabHidden(tabItem)) {
					Properties.SetIsTabHidden(tabItem, false);
					return;
				}
			}
		}

		/// <summary>
		/// Sets IsHiddenTabs to true if any child carries IsTabHidden; the HiddenTabs button
		/// mirrors this through its binding.
		/// </summary>
		private void UpdateHiddenTabs()
		{
			bool hidden = false;
			foreach (TabItem tabItem in panel.Children) {
				if (Properties.GetIsTabHidden(tabItem)) {
					hidden = true;
					break;
				}
			}
			Properties.SetIsHiddenTabs(panel, hidden);
		}
	}

	public class HiddenTabs : Button
	{
		#region Properties

		/// <summary>
		/// The change callback binds this button's IsHiddenTabs to the assigned panel's flag.
		/// </summary>
		public static readonly DependencyProperty TabsPanelProperty =
			DependencyProperty.Register("TabsPanel", typeof(Panel), typeof(HiddenTabs), new
				FrameworkPropertyMetadata(OnTabsPanelChanged));

		public Panel TabsPanel
		{
			get { return (Panel) GetValue(TabsPanelProperty); }
			set { SetValue(TabsPanelProperty, value); }
		}

		#endregion

		#region Constructor

		public HiddenTabs()
		{
			Click += OnClick;			
		}
		#endregion

		#region Event functions

		private void OnClick(object sender, RoutedEventArgs e)
		{
			// With no panel assigned the click does nothing.
			if (TabsPanel == null) return;

			ContextMenu contextMenu = new ContextMenu();

			// The matching Tabs entry is needed to map TabItems back to Tab objects for titles and
			// windows; if none matches, an empty menu still opens.
			foreach (Tabs tabs in SingleRow.GetEngine().GetTabs()) {
				if (tabs.TabPanel2 == TabsPanel) {
					List<MenuItem> items = new List<MenuItem>();
					foreach (TabItem tabItem in TabsPanel.Children) {
						if (Properties.GetIsTabHidden(tabItem)) {
							MenuItem item = CreateMenuItem(tabItem, tabs);
							if (item != null) {
								items.Add(item);
							}
						}
					}
					// Sorted by header text, so the menu is alphabetical rather than in panel
					// order.
					items.Sort((MenuItem lhs, MenuItem rhs) =>
						(lhs.Header as string).CompareTo(rhs.Header as string));
					foreach (MenuItem i in items) {
						contextMenu.Items.Add(i);
					}
					break;
				}
			}

			contextMenu.IsOpen = true;
		}

		private MenuItem CreateMenuItem(TabItem i, Tabs tabs)
		{
			// Returns null when this Tabs has no Tab for the item; the caller leaves such tabs
			// out.
			Tab tab = FindTabByItem(i, tabs);
			if (tab == null) return null;

			MenuItem item = new MenuItem();

			string title = tab.TitleManager.Title;
			// With several extensions the tab title is followed by each extension's title, space
			// separated; a single extension keeps just the tab title.
			if (tab.TabExtensions.Count > 1) {
				foreach (TabExtension extension in tab.TabExtensions) {
					title = title + " " + extension.TitleManager.Title;
				}
			}
			item.Header = GuardMenuUnderscores(title);

			// Add command which activates the first active window (usually VS will do this automatically
			// but integration with other addins (e.g. document statuses addin for Visual SVN) will cause VS to switch
			// back to the original window, even though a different window has focus. Executing dte.ExecuteCommand with
			// Window.Activate would also fix this problem, but it's much slower than finding which window to activate.
			foreach (TabExtension extension in tab.TabExtensions) {
				// If no extension is active the item gets no command.
				if (extension.IsExtensionActive) {
					item.Command = new ActivateHiddenTabCommand(extension.Window);
					break;
				}
			}

			return item;
		}

		private Tab FindTabByItem(TabItem tabItem, Tabs tabs)
		{
			// Reference comparison over TabList; null when no Tab owns the item.
			foreach (Tab tab in tabs.TabList) {
				if (tab.TabItem == tabItem) {
					return tab;
				}
			}

			return null;
		}

		/// <summary>
		/// For example my_file.cs becomes my__file.cs, which the menu displays as my_file.cs.
		/// </summary>
		private string GuardMenuUnderscores(string s)
		{
			// Guard against underscores which won't be displayed unless they're
			// part of an accelerator.  There doesn't seem to be any way to escape
			// underscores individually, so we have to guard every underscore
			return s.Replace("_", "__");
		}

		#endregion

		private static void OnTabsPanelChanged(DependencyObject hiddenTabs, DependencyPropertyChangedEventArgs e)
		{
			HiddenTabs hidden = hiddenTabs as HiddenTabs;
			// A null panel returns without binding; otherwise the button's own IsHiddenTabs
			// follows the panel's flag so its style can react.
			if (hidden.TabsPanel == null) return;
			Properties.BindProperty(hidden.TabsPanel, Properties.IsHiddenTabsProperty,
				hidden, Properties.IsHiddenTabsProperty);
		}
	}

	/// <summary>
	/// Reads and writes Options as XML in SingleRow.tss under the add-in settings directory.
	/// </summary>
	internal class OptionsStorage
	{
		private string addinSettingsDirectory;

		public OptionsStorage(string addinSettingsDirectory_)
		{
			addinSettingsDirectory = addinSettingsDirectory_;
		}

		/// <summary>
		/// Tries the current file, then a .tss file beside the assembly, copying its values to the
		/// current path; any failure at either step falls through to defaults, giving maxRows 1.
		/// </summary>
		public Options Load()
		{
			try {
				using (FileStream stream = new FileStream(GetStoragePath(), FileMode.Open, FileAccess.Read,
					FileShare.Read)) {
					XmlSerializer serializer = new XmlSerializer(typeof(Options));
					return serializer.Deserialize(stream) as Options;
				}
			}
			catch (Exception) {
				// Ignored
			}

			// Attempt to load the values from the old location
			try {
				using (FileStream stream = new FileStream(GetOldStoragePath(), FileMode.Open, FileAccess.Read,
					FileShare.Read)) {
					XmlSerializer serializer = new XmlSerializer(typeof(Options));
					Options options = serializer.Deserialize(stream) as Options;
					// Saving here moves the old file's values to the new path so later loads find
					// them there.
					Save(options);
					return options;
				}
			}
			catch (Exception) {
				// Ignored
			}

			// Return the options defaults
			return new Options();
		}

		public void Save(Options options)
		{
			try {
				// FileMode.Create truncates an existing file; errors are swallowed, so a failed
				// save loses only persistence while the in-memory options still apply.
				using (FileStream stream = new FileStream(GetStoragePath(), FileMode.Create)) {
					XmlSerializer serializer = new XmlSerializer(typeof(Options));
					serializer.Serialize(stream, options);
				}
			}
			catch (Exception) {
				// Ignored
			}
		}

		private string GetOldStoragePath()
		{
			// An assembly at SingleRow.dll maps to SingleRow.tss in the same folder.
			return Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, "tss");
		}

		private string GetStoragePath()
		{
			return Path.Combine(addinSettingsDirectory, "SingleRow.tss");
		}
	}

	public class Options
	{
		#region Serialized Options Fields

		/// <summary>
		/// Serialized as a public field; 1 applies when no file loads, and OptionsDialog rejects 0.
		/// </summary>
		public uint maxRows = 1;
		#endregion
	}

	/// <summary>
	/// Records which windows had hidden tabs when tab extensions are destroyed, so TabsMonitor can
	/// put those tabs first when they reappear.
	/// </summary>
	internal class HiddenStateSaver
	{
		private List<EnvDTE.Window> hiddenWindows;
		/// <summary>
		/// True while a run of destroy events is being recorded; any extension creation ends the
		/// run, and the next destroy starts a fresh list.
		/// </summary>
		private bool saving;

		public HiddenStateSaver()
		{
			hiddenWindows = new List<EnvDTE.Window>();
			saving = true;

			SingleRow.GetEngine().TabExtensionCreated += OnExtensionCreated;
			SingleRow.GetEngine().TabExtensionDestroyed += OnExtensionDestroyed;
		}

		public void Close()
		{
			SingleRow.GetEngine().TabExtensionCreated -= OnExtensionCreated;
			SingleRow.GetEngine().TabExtensionDestroyed -= OnExtensionDestroyed;
		}

		public bool IsHidden(EnvDTE.Window w)
		{
			return hiddenWindows.Contains(w);
		}

		private void OnExtensionCreated(object sender, TabExtensionEventArgs e)
		{
			saving = false;
		}

		private void OnExtensionDestroyed(object sender, TabExtensionEventArgs e)
		{
			// The first close will tell us whether we're using saved hidden state
			if (!saving) {
				// A close after any creation clears the previous record, while consecutive closes
				// accumulate into one list.
				hiddenWindows.Clear();
				saving = true;
			}

			// Only windows whose tabs are flagged hidden at destroy time are stored.
			if (Properties.GetIsTabHidden(e.Tab.TabItem)) {
				hiddenWindows.Add(e.TabExtension.Window);
			}
		}
	}
}

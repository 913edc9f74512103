/*
 * Declares two attached boolean flags, one marking a single tab as hidden and one marking a panel
 * that holds any hidden tab, plus a helper that binds one element's property to another's.
 */
using System.Windows;
using System.Windows.Data;

namespace TabsStudioSingleRow
{
	public class Properties
	{
		public static readonly DependencyProperty IsTabHiddenProperty =
			DependencyProperty.RegisterAttached("IsTabHidden", typeof(bool), typeof(Properties));

		public static readonly DependencyProperty IsHiddenTabsProperty =
			DependencyProperty.RegisterAttached("IsHiddenTabs", typeof(bool), typeof(Properties));

		public static void SetIsTabHidden(UIElement element, bool value)
		{
			element.SetValue(IsTabHiddenProperty, value);
		}

		public static bool GetIsTabHidden(UIElement element)
		{
			// Both attached properties are registered without metadata, so their default is false
			// and an element that was never set reads false rather than failing the cast.
			return (bool) element.GetValue(IsTabHiddenProperty);
		}

		public static void SetIsHiddenTabs(UIElement element, bool value)
		{
			element.SetValue(IsHiddenTabsProperty, value);
		}

		public static bool GetIsHiddenTabs(UIElement element)
		{
			return (bool) element.GetValue(IsHiddenTabsProperty);
		}

		// Binds two properties together (when the source changes the target will also change).
		public static void BindProperty(FrameworkElement source, DependencyProperty sourceProperty,
										FrameworkElement target, DependencyProperty targetProperty)
		{
			Binding binding = new Binding();
			binding.Source = source;
			binding.Path = new PropertyPath(sourceProperty);
			target.SetBinding(targetProperty, binding);
		}
	}
}

/*
 * Checks that each listed resource is embedded under the SingleRow.Resources prefix and that it
 * parses as XML once it is wrapped in a ResourceDictionary root declaring the prefixes the host
 * and add-in provide.
 */
using System.IO;
using System.Xml.Linq;
using TabsStudioSingleRow;
using Xunit;

namespace SingleRow.Tests
{
	public class ResourcesTests
	{
		[Theory]
		[InlineData("HiddenTabsStyle.xml")]
		[InlineData("HiddenTabsUsage.xml")]
		[InlineData("TabTriggers.xml")]
		[InlineData("TabsAnimation.xml")]
		[InlineData("TabsHostTemplate.xml")]
		public void ResourceIsEmbeddedAndParsesWithTheHostNamespaces(string resource)
		{
			using (Stream stream = typeof(Options).Assembly.
				GetManifestResourceStream("SingleRow.Resources." + resource)) {
				// GetManifestResourceStream returns null for an unknown name, so this catches a
				// resource that is not embedded.
				Assert.NotNull(stream);
				using (StreamReader reader = new StreamReader(stream)) {
					// XElement.Parse checks only well-formedness and declared prefixes, not
					// whether WPF can load the markup.
					XElement.Parse("<ResourceDictionary" +
						" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"" +
						" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"" +
						" xmlns:TabsStudio=\"clr-namespace:Host\"" +
						" xmlns:TabsStudioSingleRow=\"clr-namespace:TabsStudioSingleRow;assembly=SingleRow\">" +
						reader.ReadToEnd() + "</ResourceDictionary>");
				}
			}
		}
	}
}

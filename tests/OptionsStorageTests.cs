/*
 * Checks how OptionsStorage saves and loads Options in a settings directory, and how it falls back
 * to a .tss file beside the assembly that defines Options. Each test gets a fresh random directory
 * under the temp folder, and Dispose removes both it and the fallback file.
 */
using System;
using System.IO;
using TabsStudioSingleRow;
using Xunit;

namespace SingleRow.Tests
{
	public class OptionsStorageTests : IDisposable
	{
		private string settingsDirectory;
		private string oldPath;

		public OptionsStorageTests()
		{
			settingsDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(settingsDirectory);
			// Changes only the assembly's extension, so X.dll gives X.tss in the same folder.
			oldPath = Path.ChangeExtension(typeof(Options).Assembly.Location, "tss");
		}

		public void Dispose()
		{
			// File.Delete does not throw when the file is absent, so tests that never write it
			// still clean up.
			File.Delete(oldPath);
			Directory.Delete(settingsDirectory, true);
		}

		[Fact]
		public void SavedOptionsLoadInANewStorageAndDefaultToOneRow()
		{
			Assert.Equal(1u, new OptionsStorage(settingsDirectory).Load().maxRows);

			Options options = new Options();
			options.maxRows = 3;
			new OptionsStorage(settingsDirectory).Save(options);

			Assert.Equal(3u, new OptionsStorage(settingsDirectory).Load().maxRows);
		}

		[Fact]
		public void OldFileIsLoadedAndCopiedWhenSettingsHaveNoneOrABrokenOne()
		{
			File.WriteAllText(oldPath, "<Options><maxRows>4</maxRows></Options>");
			Assert.Equal(4u, new OptionsStorage(settingsDirectory).Load().maxRows);
			File.Delete(oldPath);
			// The old file is gone, yet 4 still loads, so the first Load must have copied it into
			// the settings directory.
			Assert.Equal(4u, new OptionsStorage(settingsDirectory).Load().maxRows);

			// This file is unreadable as options, so Load falls back to the old file and returns
			// 5.
			File.WriteAllText(Path.Combine(settingsDirectory, "SingleRow.tss"), "not options");
			File.WriteAllText(oldPath, "<Options><maxRows>5</maxRows></Options>");
			Assert.Equal(5u, new OptionsStorage(settingsDirectory).Load().maxRows);
		}
	}
}

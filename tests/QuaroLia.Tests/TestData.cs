using System;
using System.IO;

namespace QuaroLia.Tests
{
	/// <summary>
	/// Points DataService at the JSON shipped in the repository.
	/// </summary>
	internal static class TestData
	{
		public static void UseShippedJson()
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "QuaroLia.slnx")))
				dir = dir.Parent;
			DataService.JSONFolder = Path.Combine(dir.FullName, "QuaroLia", "JSON") + "/";
		}

		/// <summary>
		/// Runs action in a new temporary working directory with a copy of the shipped JSON at
		/// ../JSON, as the start program runs; the working directory is put back after.
		/// </summary>
		public static void InTemporaryWorkingDirectory(Action action)
		{
			UseShippedJson();
			string root = Directory.CreateTempSubdirectory().FullName;
			foreach (string file in Directory.GetFiles(DataService.JSONFolder, "*", SearchOption.AllDirectories))
			{
				string copy = Path.Combine(root, "JSON", Path.GetRelativePath(DataService.JSONFolder, file));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			string previous = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(root, "work")).FullName);
			try
			{
				action();
			}
			finally
			{
				Directory.SetCurrentDirectory(previous);
				Directory.Delete(root, true);
			}
		}
	}
}

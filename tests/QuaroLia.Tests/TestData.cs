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
			DataService.JSONFolder = Path.Combine(dir.FullName, "001_QuaroLia", "JSON") + "/";
		}
	}
}

/*
 * Copies a file over any existing destination, and does nothing when the source is missing.
 */
using System.IO;
namespace WebLibraryMaker
{
	public static class Utils
	{
		public static void TryCopy(string source, string destination)
		{
			if (File.Exists(source))
			{
				File.Copy(source, destination, true);
			}
		}
	}
}

/*
 * Merges the inputs into one assembly at @out and takes assembly attributes from attributeFile.
 * Duplicate type names are allowed for every type, the key file is used when one is given, and
 * delaySign is applied either way.
 */
namespace WebLibraryMaker
{
	public static class Merge
	{
		public static void DoMerge(string @out, string attributeFile, string[] assemblies, string key, bool delaySign)
		{
			ILMerging.ILMerge merge = new ILMerging.ILMerge();
			merge.OutputFile = @out;
			merge.AllowDuplicateType(null);
			merge.AttributeFile = attributeFile;
			merge.SetInputAssemblies(assemblies);
			if (key != null)
				merge.KeyFile = key;
			merge.DelaySign = delaySign;
			merge.Merge();
		}
	}
}

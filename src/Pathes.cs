/*
 * Holds the command-line paths and derives every file location from them with Path.Combine, which
 * throws on a null part and returns the second part unchanged when it is rooted. For example,
 * ProjectDirectory C:\site, OutputFolderName bin and ProjectName Site give OutputDll
 * C:\site\bin\Site.dll. The Billet properties are these paths without an extension.
 */
using System.IO;

namespace WebLibraryMaker
{
	public class Pathes
	{
		public string TemporaryDirectory
		{
			// This comes from application settings rather than the command line, and the compiled
			// outputs live in its bin subfolder.
			get { return Properties.Settings.Default.TemporaryPath; }
		}
		public string DotNetDirectory
		{ get; set; }
		public string ProjectDirectory
		{ get; set; }
		public string ProjectName
		{ get; set; }
		public string IntermediateFolderName
		{ get; set; }
		public string OutputFolderName
		{ get; set; }
		public string KeyFileName
		{ get; set; }

		public string OutputDirectory
		{
			get { return Path.Combine(ProjectDirectory, OutputFolderName); }
		}

		public string OutputFileBillet
		{
			get { return Path.Combine(OutputDirectory, ProjectName); }
		}

		public string OutputDll
		{
			get { return OutputFileBillet + ".dll"; }
		}

		public string KeyFileBillet
		{
			get
			{
				// A blank or unset name yields null, which Merge treats as no key file.
				if (KeyFileName != null && KeyFileName.Trim() != "")
				{
					return Path.Combine(ProjectDirectory, KeyFileName);
				}
				else
				{
					return null;
				}
			}
		}

		public string IntermediateDirectory
		{
			get { return Path.Combine(ProjectDirectory, IntermediateFolderName); }
		}

		public string IntermediateFileBillet
		{
			get { return Path.Combine(IntermediateDirectory, ProjectName); }
		}

		public string IntermediateDll
		{
			get { return IntermediateFileBillet + ".dll"; }
		}

		public string CompiledFileBillet
		{
			get { return Path.Combine(Path.Combine(TemporaryDirectory, "bin"), ProjectName); }
		}

		public string CompiledFile
		{
			get { return CompiledFileBillet + ".dll"; }
		}

		public string CompiledDirectory
		{
			get { return Path.Combine(TemporaryDirectory, "bin"); }
		}

	}
}

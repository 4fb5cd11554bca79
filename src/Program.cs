using System;
using System.IO;
using System.Collections.Generic;

namespace WebLibraryMaker
{
	class Program
	{
		static int Main(string[] args)
		{
			try
			{
				// read options from cmd string: debug mode, temp path, output file path, project path, project name.
				Pathes pathes = new Pathes();
				bool debug = false;
				bool delaySign = false;
				ArgumentParser.ParseArgs(args, pathes, out debug, out delaySign);

				// backup even on build errors
				Backup.CheckBackup(pathes);

				// compile project
				int result = AspnetCompiler.PrecompileWebApplication(pathes, debug);
				if (result != 0)
					return result;

				// prepare list of assemblies to merge
				List<string> assemblies = new List<string>(Directory.GetFiles(pathes.CompiledDirectory, "App_Web_*.dll"));
				if (assemblies.Count == 0)
					return 0;

				// The compiled project assembly goes first so the wrapper builder treats it as the
				// primary assembly.
				assemblies.Insert(0, pathes.CompiledFile);

				// create interface wrapper
				string wrapperAssemblyPath = InterfaceBuilder.Build(pathes, assemblies.ToArray());
				// A null path means the wrapper failed to compile; it is reported as an error
				// rather than producing a library without it.
				if (wrapperAssemblyPath != null)
				{
					// Resources are read before merging because the merged output does not carry
					// them over.
					byte[] resources = Resources.LoadResources(assemblies.ToArray());
					// result assemblies should contain interface library
					assemblies.Insert(0, wrapperAssemblyPath);
					// The wrapper is placed first in the input list; the compiled project file
					// supplies the assembly attributes.
					Merge.DoMerge(pathes.OutputDll, pathes.CompiledFile, assemblies.ToArray(), pathes.KeyFileBillet, delaySign);

					if (resources != null)
						Resources.InsertResources(pathes.OutputDll, resources);

					// Only a successful merge records a new checksum and copies the output to the
					// intermediate folder.
					Backup.CreateBackup(pathes);
				}
				else
					throw new Exception("No interface library created");
			}
			catch (Exception exception)
			{
				Console.Write(exception.ToString());
				return 1;
			}

			return 0;
		}
	}
}

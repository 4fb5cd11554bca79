/*
 * Runs aspnet_compiler.exe from the framework directory to precompile the site into the temporary
 * directory, and echoes its output to the console. A nonzero exit code is returned as is. On
 * success the current directory moves to the compiled bin folder, where InterfaceBuilder's
 * fallback LoadFrom of name.dll resolves.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace WebLibraryMaker
{
	public static class AspnetCompiler
	{
		public static int PrecompileWebApplication(Pathes pathes, bool debug)
		{
			string debugString = "";
			if (debug)
				debugString = "-d ";

			Process process = new Process();
			process.StartInfo.FileName = Path.Combine(pathes.DotNetDirectory, "aspnet_compiler.exe");
			// -f overwrites the target, -v passes the project name as the virtual path, and -p
			// passes the physical source folder.
			process.StartInfo.Arguments = debugString + "-f " + Quote(pathes.TemporaryDirectory) + " -v " + Quote(pathes.ProjectName) + " -p " + Quote(pathes.ProjectDirectory);
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;
			process.StartInfo.UseShellExecute = false;
			process.Start();

			// Stderr is read alongside stdout, so that a child filling either pipe cannot stall
			// both processes.
			System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
			Console.Write(process.StandardOutput.ReadToEnd());
			Console.Error.Write(error.Result);

			process.WaitForExit();
			if (process.ExitCode != 0)
				return process.ExitCode;

			Directory.SetCurrentDirectory(pathes.CompiledDirectory);

			return 0;
		}

		private static string Quote(string value)
		{
			if (value == null)
				return "\"\"";
			string escaped = value.Replace("\"", "\\\"");
			// A trailing backslash is doubled so it cannot escape the closing quote, so C:\site\
			// becomes "C:\site\\".
			if (escaped.EndsWith("\\"))
				escaped += "\\";
			return "\"" + escaped + "\"";
		}
	}
}

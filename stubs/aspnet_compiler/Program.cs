// Stand-in for the ASP.NET precompiler, a host program that this machine lacks. It compiles no
// markup: each page becomes an empty class ASP.<file>_aspx deriving from the class its Page
// directive inherits, which is all the caller reads of the precompiled site.
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CSharp;

namespace AspnetCompiler
{
	class Program
	{
		static int Main(string[] args)
		{
			bool debug = false;
			bool force = false;
			string physicalPath = null;
			string target = null;
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "-d":
						debug = true;
						break;
					case "-f":
						force = true;
						break;
					case "-v":
						// The virtual path names no file here.
						i++;
						break;
					case "-p":
						physicalPath = args[++i];
						break;
					default:
						target = args[i];
						break;
				}
			}

			string bin = Path.Combine(target, "bin");
			if (force && Directory.Exists(target))
				Directory.Delete(target, true);
			Directory.CreateDirectory(bin);
			string[] libraries = Directory.GetFiles(Path.Combine(physicalPath, "bin"), "*.dll");
			foreach (string library in libraries)
				File.Copy(library, Path.Combine(bin, Path.GetFileName(library)), true);

			StringBuilder source = new StringBuilder();
			foreach (string page in Directory.GetFiles(physicalPath, "*.aspx", SearchOption.AllDirectories))
			{
				Match directive = Regex.Match(File.ReadAllText(page), "<%@\\s*Page\\b[^>]*?\\bInherits\\s*=\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
				if (directive.Success)
					source.AppendLine("namespace ASP { public class " + Path.GetFileName(page).Replace('.', '_').ToLowerInvariant() + " : global::" + directive.Groups[1].Value + " {} }");
			}
			if (source.Length == 0)
				return 0;

			CompilerParameters options = new CompilerParameters();
			options.OutputAssembly = Path.Combine(bin, "App_Web_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dll");
			options.IncludeDebugInformation = debug;
			options.ReferencedAssemblies.Add("System.dll");
			options.ReferencedAssemblies.Add("System.Web.dll");
			options.ReferencedAssemblies.AddRange(libraries.Select(library => Path.Combine(bin, Path.GetFileName(library))).ToArray());
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source.ToString());
			foreach (CompilerError error in results.Errors)
				Console.Error.WriteLine(error.ToString());
			return results.Errors.HasErrors ? 1 : 0;
		}
	}
}

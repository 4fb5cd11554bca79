/*
 * Generates C# source with one class for each ASP page whose base lies outside System namespaces;
 * each class is named after that base and derives from the page. The source is compiled to
 * CompiledFileBillet.Interface.dll on disk, referencing System.dll, every input assembly and the
 * references of the first input. The method returns that path, or null after printing the compiler
 * errors.
 */
using System;
using System.Text;
using System.Reflection;
using System.Collections.Generic;

using Microsoft.CSharp;
using System.CodeDom.Compiler;

namespace WebLibraryMaker
{
	class InterfaceBuilder
	{
		public static string Build(Pathes pathes, string[] assemblyPathes)
		{
			List<Assembly> assemblies = new List<Assembly>();
			foreach (string path in assemblyPathes)
				assemblies.Add(Assembly.LoadFrom(path));

			// Only the first input's references are gathered, and Program puts the compiled
			// project dll first.
			Assembly assembly = assemblies[0];

			CSharpCodeProvider provider = new CSharpCodeProvider();
			CompilerParameters options = new CompilerParameters();
			options.GenerateExecutable = false;
			options.GenerateInMemory = false;
			options.OutputAssembly = pathes.CompiledFileBillet + ".Interface.dll";
			options.ReferencedAssemblies.Add("System.dll");
			foreach (string path in assemblyPathes)
			{
				options.ReferencedAssemblies.Add(path);
			}
			foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
			{
				Assembly refenceAssembly;
				try
				{
					// If loading by name fails, name.dll is loaded relative to the current
					// directory, which AspnetCompiler set to the compiled bin folder.
					refenceAssembly = Assembly.Load(reference);
				}
				catch
				{
					refenceAssembly = Assembly.LoadFrom(reference.Name + ".dll");
				}
				// System.dll is already referenced, so a reference whose file is named system, in
				// any case, is skipped to avoid adding it twice.
				if (String.Compare(System.IO.Path.GetFileNameWithoutExtension(refenceAssembly.Location), "system", true) != 0)
				{
					options.ReferencedAssemblies.Add(refenceAssembly.Location);
				}
			}

			StringBuilder sb = new StringBuilder();
			foreach (Assembly currentAssembly in assemblies)
			{
				foreach (System.Type currentType in currentAssembly.GetTypes())
				{
					// For each page class in the ASP namespace whose base is not a framework type,
					// a class named like the base is emitted deriving from the page. For example,
					// ASP.default_aspx with base Site.Default yields Site.Default : default_aspx.
					// A base outside any namespace gets its class outside any namespace too.
					if (currentType.Namespace == "ASP" && 
					    !(currentType.BaseType.Namespace ?? "").StartsWith("System."))
					{
						if (currentType.BaseType.Namespace != null)
							sb.AppendLine("namespace " + currentType.BaseType.Namespace + " {");
						sb.AppendLine("public class " + currentType.BaseType.Name);
						sb.AppendLine(": " + currentType.Name);
						sb.AppendLine("{}");
						if (currentType.BaseType.Namespace != null)
							sb.AppendLine("}");
					}
				}
			}
			// The using directive lets the emitted page names after the colon resolve to classes
			// in ASP, and it is added only when some class was emitted.
			if (sb.Length > 0)
				sb.Insert(0, "using ASP;\r\n");

			CompilerResults results = provider.CompileAssemblyFromSource(options, new string[] { sb.ToString() });

			if (results.Errors.Count > 0)
			{
				Console.WriteLine("Interface library creation error(s):");
				foreach (CompilerError err in results.Errors)
				{
					Console.WriteLine(err.ErrorText);
				}
				return null;
			}
			else
			{
				return options.OutputAssembly;
			}
		}
	}
}

// Stand-in for ILMerge, which is not served here: the members that src/Merge.cs calls, with the
// merging handed on to ILRepack.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Cecil;
using ILRepacking;

namespace ILMerging
{
	public class ILMerge
	{
		private string[] inputAssemblies = new string[0];
		private bool allowAllDuplicates;
		private readonly HashSet<string> allowedDuplicates = new HashSet<string>();

		public string OutputFile
		{ get; set; }
		public string AttributeFile
		{ get; set; }
		public string KeyFile
		{ get; set; }
		public bool DelaySign
		{ get; set; }

		/// <summary>
		/// Null allows every type name to be duplicated.
		/// </summary>
		public void AllowDuplicateType(string typeName)
		{
			if (typeName == null)
				allowAllDuplicates = true;
			else
				allowedDuplicates.Add(typeName);
		}

		public void SetInputAssemblies(string[] assemblies)
		{
			inputAssemblies = assemblies;
		}

		public void Merge()
		{
			RepackOptions options = new RepackOptions();
			options.OutputFile = OutputFile;
			options.AttributeFile = AttributeFile;
			options.KeyFile = KeyFile;
			options.DelaySign = DelaySign;
			// References of the inputs resolve from the folders the inputs came from.
			options.SearchDirectories = inputAssemblies.Select(path => Path.GetDirectoryName(Path.GetFullPath(path))).Distinct().ToArray();
			string folder = Path.Combine(Path.GetTempPath(), "ILMerge." + Guid.NewGuid().ToString("N"));
			options.InputAssemblies = RenameDuplicates(folder);
			new ILRepack(options).Repack();
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// An allowed duplicate keeps its name in the earliest input and is renamed in the later ones,
		/// together with the references to it. ILRepack would merge such types into one, so the renamed
		/// copies are written to a new folder; the inputs themselves may be loaded by the caller.
		/// </summary>
		private string[] RenameDuplicates(string folder)
		{
			Directory.CreateDirectory(folder);
			List<ModuleDefinition> modules = inputAssemblies.Select(path => ModuleDefinition.ReadModule(path)).ToList();
			HashSet<string> seen = new HashSet<string>();
			// Full name before renaming, keyed by the assembly that declares it.
			Dictionary<string, Dictionary<string, string>> renamed = new Dictionary<string, Dictionary<string, string>>();
			foreach (ModuleDefinition module in modules)
			{
				Dictionary<string, string> names = new Dictionary<string, string>();
				foreach (TypeDefinition type in module.Types.Where(type => type.IsPublic))
				{
					if (!seen.Add(type.FullName) && (allowAllDuplicates || allowedDuplicates.Contains(type.FullName)))
					{
						string fullName = type.FullName;
						type.Name += "_" + module.Assembly.Name.Name.Replace('.', '_');
						names[fullName] = type.Name;
					}
				}
				renamed[module.Assembly.Name.Name] = names;
			}
			string[] copies = new string[modules.Count];
			for (int i = 0; i < modules.Count; i++)
			{
				foreach (TypeReference reference in modules[i].GetTypeReferences())
				{
					AssemblyNameReference scope = reference.Scope as AssemblyNameReference;
					Dictionary<string, string> names;
					string name;
					if (scope != null && renamed.TryGetValue(scope.Name, out names) && names.TryGetValue(reference.FullName, out name))
						reference.Name = name;
				}
				copies[i] = Path.Combine(folder, Path.GetFileName(inputAssemblies[i]));
				MemoryStream stream = new MemoryStream();
				modules[i].Write(stream);
				modules[i].Dispose();
				byte[] image = stream.ToArray();
				// ILMerge carries no Win32 resources over from the later inputs, which ILRepack would take
				// from their .rsrc sections: in the copies that section is renamed.
				if (i > 0)
				{
					int header = BitConverter.ToInt32(image, 0x3C) + 4;
					int sections = header + 20 + BitConverter.ToUInt16(image, header + 16);
					for (int section = sections; section < sections + 40 * BitConverter.ToUInt16(image, header + 2); section += 40)
						if (Encoding.ASCII.GetString(image, section, 6) == ".rsrc\0")
							image[section + 1] = (byte)'x';
				}
				File.WriteAllBytes(copies[i], image);
			}
			return copies;
		}
	}
}

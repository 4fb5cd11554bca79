/*
 * Builds a fresh copy of tests/Site, runs the built WebLibraryMaker.exe under mono against it with
 * the precompiler from stubs/aspnet_compiler, and inspects the resulting Site.dll through
 * reflection and Mono.Cecil. Site compiles Helper.dll and Site.dll with mcs into a new temporary
 * folder, and Run starts the tool on that folder. Each test then checks the merged page types, the
 * Win32 resource, the .bak backup, the obj copy and the .hash file, or that nothing changes when
 * precompiling fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Mono.Cecil;
using Xunit;

namespace WebLibraryMaker.Tests
{
	// One class, so that the runs, which all precompile into the one temporary path, come one after another.
	public class ProgramTests
	{
		/// <summary>
		/// Every path the tests build, from sources to the tool's exe, is rooted here.
		/// </summary>
		static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

		/// <summary>
		/// Climbs one parent per call; if no ancestor holds the project, Path.GetDirectoryName ends
		/// in null and Path.Combine throws.
		/// </summary>
		static string FindRoot(string directory)
		{
			return File.Exists(Path.Combine(directory, "src", "WebLibraryMaker.csproj")) ? directory : FindRoot(Path.GetDirectoryName(directory));
		}

		static int Exec(string file, string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo(file, arguments);
			start.UseShellExecute = false;
			// Every child process, mcs and mono alike, gets libkernel32.so from stubs/kernel32
			// preloaded through LD_PRELOAD.
			start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Root, "stubs", "kernel32", "libkernel32.so");
			using (Process process = Process.Start(start))
			{
				// A stalled run fails rather than hangs.
				Assert.True(process.WaitForExit(120000));
				return process.ExitCode;
			}
		}

		// A copy of tests/Site with its own dll built, as the web project's build leaves it.
		static string Site()
		{
			string source = Path.Combine(Root, "tests", "Site");
			string site = Path.Combine(Path.GetTempPath(), "Site." + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(site, "bin"));
			Directory.CreateDirectory(Path.Combine(site, "obj"));
			foreach (string page in Directory.GetFiles(source, "*.aspx"))
				File.Copy(page, Path.Combine(site, Path.GetFileName(page)));
			// Helper.dll is built first, since Site.dll is compiled against it.
			Assert.Equal(0, Exec("mcs", "-target:library -out:" + site + "/bin/Helper.dll " + source + "/Helper/Greeter.cs"));
			// Only top-level .cs files are taken, so Greeter.cs under Helper stays out of
			// Site.dll.
			Assert.Equal(0, Exec("mcs", "-target:library -r:System.Web.dll -r:" + site + "/bin/Helper.dll -out:" + site + "/bin/Site.dll " + string.Join(" ", Directory.GetFiles(source, "*.cs"))));
			return site;
		}

		static int Run(string site, string options = "/debug false /ds false")
		{
			// A caller's options replace this whole default string, so each caller must pass /ds
			// itself.
			return Exec("mono", Root + "/src/bin/Debug/net48/WebLibraryMaker.exe /net " + Root + "/stubs/aspnet_compiler/bin/Debug/net48 /prj " + site + " /name Site /obj obj /out bin " + options);
		}

		/// <summary>
		/// Lists each top-level type with its base type, so that two runs can be compared.
		/// </summary>
		static string[] Types(string dll)
		{
			using (ModuleDefinition module = ModuleDefinition.ReadModule(dll))
				return module.Types.Select(type => type.FullName + " : " + type.BaseType).ToArray();
		}

		[Fact]
		public void MergesThePagesAndCarriesTheResourceOver()
		{
			string site = Site(), dll = Path.Combine(site, "bin", "Site.dll");
			byte[] resource = Encoding.ASCII.GetBytes("resource 3771/101");
			// The resource goes into Site.dll before the run, and LoadResources must read it back
			// from the merged file afterwards.
			Resources.InsertResources(dll, resource);
			byte[] original = File.ReadAllBytes(dll);

			Assert.Equal(0, Run(site));
			Assembly merged = Assembly.LoadFrom(dll);
			foreach (string page in new[] { "Default", "About" })
			{
				// The base chain must run from Site.<page> through ASP.<page>_aspx and a class in
				// namespace Site to System.Web.UI.Page.
				Type compiled = merged.GetType("Site." + page).BaseType;
				Assert.Equal("ASP." + page.ToLowerInvariant() + "_aspx", compiled.FullName);
				Assert.Equal("Site", compiled.BaseType.Namespace);
				Assert.Equal("System.Web.UI.Page", compiled.BaseType.BaseType.FullName);
			}
			Assert.Equal("ASP.contact_aspx", merged.GetType("Contact").BaseType.FullName);
			// Calling Greeting shows that the merged dll still resolves Helper.Greeter.
			object instance = Activator.CreateInstance(merged.GetType("Site.Default"));
			Assert.Equal("Hello from Default", instance.GetType().GetMethod("Greeting").Invoke(instance, null));
			Assert.Equal(resource, Resources.LoadResources(new[] { dll }));
			// The .bak must hold the bytes from before the run, resource included, and
			// obj/Site.dll must equal the merged output.
			Assert.Equal(original, File.ReadAllBytes(dll + ".bak"));
			Assert.Equal(File.ReadAllBytes(dll), File.ReadAllBytes(Path.Combine(site, "obj", "Site.dll")));
			Assert.True(File.Exists(dll + ".hash"));
		}

		[Fact]
		public void RerunStartsFromTheBackup()
		{
			string site = Site(), dll = Path.Combine(site, "bin", "Site.dll");
			Assert.Equal(0, Run(site));
			string[] types = Types(dll);
			byte[] backup = File.ReadAllBytes(dll + ".bak");

			// A second run must produce the same type list and leave the backup untouched.
			Assert.Equal(0, Run(site));
			Assert.Equal(types, Types(dll));
			Assert.Equal(backup, File.ReadAllBytes(dll + ".bak"));
		}

		[Fact]
		public void SignsWithTheKeyFile()
		{
			string site = Site();
			// A fresh 1024-bit RSA key pair, exported as a CSP blob, becomes the key file.
			byte[] key = new RSACryptoServiceProvider(1024).ExportCspBlob(true);
			File.WriteAllBytes(Path.Combine(site, "key.snk"), key);
			// key.snk is passed by its bare name after being written into the site folder, with /d
			// turning debug on.
			Assert.Equal(0, Run(site, "/d /key key.snk /ds false"));
			Assert.Equal(new StrongNameKeyPair(key).PublicKey, AssemblyName.GetAssemblyName(Path.Combine(site, "bin", "Site.dll")).GetPublicKey());
		}

		[Fact]
		public void MergesNothingOnPrecompileErrorsOrWithoutPages()
		{
			string site = Site(), dll = Path.Combine(site, "bin", "Site.dll");
			byte[] original = File.ReadAllBytes(dll);
			// Enough errors to fill the pipe of the precompiler's error stream.
			for (int i = 0; i < 600; i++)
				File.WriteAllText(Path.Combine(site, "Broken" + i + ".aspx"), "<%@ Page Inherits=\"Site.Missing\" %>");
			// A nonzero exit must leave Site.dll byte for byte unchanged and write no .hash file.
			Assert.NotEqual(0, Run(site));
			Assert.Equal(original, File.ReadAllBytes(dll));
			Assert.False(File.Exists(dll + ".hash"));

			// With every page removed the precompiler compiles nothing, yet the run still exits
			// with 0 and the dll stays as it was.
			foreach (string page in Directory.GetFiles(site, "*.aspx"))
				File.Delete(page);
			Assert.Equal(0, Run(site));
			Assert.Equal(original, File.ReadAllBytes(dll));
		}
	}
}

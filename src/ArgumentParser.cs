/*
 * Fills a Pathes object and two flags from /switch value pairs, such as /net C:\fw /prj C:\site
 * /name Site /obj obj /out bin. Each value goes to the switch just before it. At least six
 * recognized values are required, but which six is not checked, and a repeated switch counts
 * again.
 */
using System;

namespace WebLibraryMaker
{
	public static class ArgumentParser
	{
		public static void ParseArgs(string[] arguments, Pathes pathes, out bool debug, out bool delaySign)
		{
			debug = false;
			delaySign = false;
			string key = "";
			int parametersFound = 0;
			foreach (string inputValue in arguments)
			{
				var arg = inputValue.Trim();
				// A switch names the key for the next argument, which is its value even when it starts with
				// a slash; only d is a flag on its own.
				if (key == "" && arg.StartsWith("/"))
				{
					string thisKey = arg.TrimStart('/');
					switch (thisKey)
					{
						case "d":
							debug = true;
							break;
						default:
							key = thisKey;
							break;
					}
				}
				else
				{
					parametersFound++;
					switch (key)
					{
						case "net":
							pathes.DotNetDirectory = arg;
							break;
						case "prj":
							pathes.ProjectDirectory = arg;
							break;
						case "name":
							pathes.ProjectName = arg;
							break;
						case "debug":
							// Any value containing true in any case sets the flag, such as True or
							// TRUE. A later /debug false clears an earlier /d.
							debug = arg.IndexOf("true", StringComparison.InvariantCultureIgnoreCase) >= 0;
							break;
						case "ds":
							delaySign = arg.IndexOf("true", StringComparison.InvariantCultureIgnoreCase) >= 0;
							break;
						case "obj":
							pathes.IntermediateFolderName = arg;
							break;
						case "out":
							pathes.OutputFolderName = arg;
							break;
						case "key":
							pathes.KeyFileName = arg;
							break;
						default:
							parametersFound--;
							break;
					}
					// Clearing the key makes the next slash token a switch again. A value with no
					// switch before it falls to default and is not counted.
					key = "";
				}
			}
			if (parametersFound < 6)
				throw new Exception("invalid params count: " + parametersFound);
		}

	}
}

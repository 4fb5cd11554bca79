/*
 * Keeps .bak copies of the output dll, pdb and xml. CreateBackup stores the base64 MD5 of the
 * merged dll in a .hash file. On the next run, CheckBackup copies the .bak files back when the
 * current dll still matches that hash, and otherwise refreshes the .bak files from the current
 * outputs.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace WebLibraryMaker
{
	public static class Backup
	{
		public static void CheckBackup(Pathes pathes)
		{
			Stream stream = File.OpenRead(pathes.OutputDll);
			// OutputDll must exist or OpenRead throws. Thanks to the &&, the hash is computed only
			// when the .hash file exists.
			if (File.Exists(pathes.OutputDll + ".hash") &&
				Convert.ToBase64String(MD5.Create().ComputeHash(stream)) == File.ReadAllText(pathes.OutputDll + ".hash"))
			{
				// The read handle is closed before copying because OpenRead shares the file for
				// reading only, so overwriting the dll would fail while it is open.
				stream.Close();
				Utils.TryCopy(pathes.OutputFileBillet + ".dll.bak", pathes.OutputFileBillet + ".dll");
				Utils.TryCopy(pathes.OutputFileBillet + ".pdb.bak", pathes.OutputFileBillet + ".pdb");
				Utils.TryCopy(pathes.OutputFileBillet + ".xml.bak", pathes.OutputFileBillet + ".xml");
			}
			else
			{
				stream.Close();
				Utils.TryCopy(pathes.OutputFileBillet + ".dll", pathes.OutputFileBillet + ".dll.bak");
				Utils.TryCopy(pathes.OutputFileBillet + ".pdb", pathes.OutputFileBillet + ".pdb.bak");
				Utils.TryCopy(pathes.OutputFileBillet + ".xml", pathes.OutputFileBillet + ".xml.bak");
			}
		}

		public static void CreateBackup(Pathes pathes)
		{
			Utils.TryCopy(pathes.OutputDll, pathes.IntermediateDll);
			Utils.TryCopy(pathes.OutputFileBillet + ".pdb", pathes.IntermediateFileBillet + ".pdb");
			Stream stream = File.OpenRead(pathes.OutputDll);
			File.WriteAllText(pathes.OutputDll + ".hash", Convert.ToBase64String(MD5.Create().ComputeHash(stream)));
			stream.Close();
		}
	}
}

/*
 * Carries one custom Win32 resource, found by a fixed id and type, from the compiled inputs into
 * the merged dll. Program calls LoadResources on the inputs before merging and InsertResources on
 * the output afterwards, and skips the insert when LoadResources returns null. Blocks are joined
 * with no separators or lengths, so inputs holding 10 and 20 bytes yield one 30-byte resource.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace WebLibraryMaker
{
	public static class Resources
	{
		/// <summary>
		/// LoadResources and InsertResources both use this id and type pair, so the written block
		/// is found by the same lookup.
		/// </summary>
		private const uint RESOURCE_ID = 101;             //fix resource id as defined in ComVisibleAttributeInjectmentVisitor.cs
		private const uint RESOURCE_TYPE = 3771;          //fix resource type as defined in ComVisibleAttributeInjectmentVisitor.cs
		private const uint LOAD_LIBRARY_AS_DATAFILE = 2;  //library load flags as defined here http://msdn.microsoft.com/en-us/library/windows/desktop/ms684179(v=vs.85).aspx

		[DllImport("KERNEL32.DLL", EntryPoint = "BeginUpdateResourceW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern IntPtr BeginUpdateResource(string pFileName, bool bDeleteExistingResources);

		[DllImport("KERNEL32.DLL", EntryPoint = "UpdateResourceW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool UpdateResource(IntPtr hUpdate, uint pType, uint pName, ushort wLanguage, byte[] pData, uint cbData);

		[DllImport("KERNEL32.DLL", EntryPoint = "UpdateResourceW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool UpdateResource(IntPtr hUpdate, string pType, uint pName, ushort wLanguage, byte[] pData, uint cbData);

		[DllImport("KERNEL32.DLL", EntryPoint = "EndUpdateResourceW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool EndUpdateResource(IntPtr hUpdate, bool bDiscard);

		[DllImport("KERNEL32.DLL", EntryPoint = "LoadLibraryExW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

		[DllImport("KERNEL32.DLL", EntryPoint = "FreeLibrary", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool FreeLibrary(IntPtr hLib);

		[DllImport("KERNEL32.DLL", EntryPoint = "FindResourceW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern IntPtr FindResource(IntPtr hModule, uint lpID, uint lpType);

		[DllImport("KERNEL32.DLL", EntryPoint = "LoadResource", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

		[DllImport("KERNEL32.DLL", EntryPoint = "SizeofResource", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		public static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

		public static byte[] LoadResources(string[] assemblies)
		{
			List<byte> contents = new List<byte>();

			foreach (string assembly in assemblies)
			{
				// Loading as a data file maps the file so its resources can be looked up without
				// running its code.
				IntPtr hLib = LoadLibraryEx(assembly, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
				IntPtr hResource = FindResource(hLib, RESOURCE_ID, RESOURCE_TYPE);
				if (hResource != IntPtr.Zero)
				{
					uint dwSize = SizeofResource(hLib, hResource);
					IntPtr pResource = LoadResource(hLib, hResource);
					byte[] bytes = new byte[Convert.ToInt32(dwSize)];
					// The bytes are copied out before FreeLibrary because the pointer refers to
					// the loaded image. A size above Int32.MaxValue makes Convert throw.
					Marshal.Copy(pResource, bytes, 0, Convert.ToInt32(dwSize));
					contents.AddRange(bytes);
				}
				FreeLibrary(hLib);
			}

			// Null, not an empty array, signals that no input held the resource.
			return (contents.Count > 0) ? contents.ToArray() : null;
		}

		/// <summary>
		/// Writes content as the only resource of the fixed type and id. If UpdateResource fails,
		/// the pending update is discarded; if the handle is zero, nothing is written and no error
		/// is reported.
		/// </summary>
		public static void InsertResources(string path, byte[] content)
		{
			const ushort WINXP_UI_LANGUAGE = 1049;

			// Passing false keeps the resources the file already has.
			IntPtr handle = BeginUpdateResource(path, false);

			// Add my resource to the file.
			if (handle != IntPtr.Zero)
			{
				// UpdateResource takes the type before the id, the reverse of FindResource's order, so
				// this writes the same pair that LoadResources reads.
				bool bRes = UpdateResource(handle, RESOURCE_TYPE, RESOURCE_ID, WINXP_UI_LANGUAGE, content, Convert.ToUInt32(content.Length));
				// Finish writing.
				EndUpdateResource(handle, !bRes);
			}
		}
	}
}

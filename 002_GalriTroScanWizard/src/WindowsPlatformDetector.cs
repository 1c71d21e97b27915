/*
 * Reports whether the machine runs natively on ARM64 by calling IsWow64Process2. The function is
 * looked up at run time, so a kernel32 without that export yields false instead of a load failure.
 */
using System;
using System.Runtime.InteropServices;

namespace GalriTro.ScanWizard
{
	/// <summary>
	/// Detects platform architecture type
	/// </summary>
	internal static class WindowsPlatformDetector
	{
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr GetCurrentProcess();

		/// <summary>
		/// GetProcAddress takes only ANSI names, hence the ANSI marshalling.
		/// </summary>
		[DllImport("kernel32", ThrowOnUnmappableChar = true, BestFitMapping = false, CharSet =CharSet.Ansi, PreserveSig = true,SetLastError = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
		
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandle", SetLastError = true)]
		[DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		public static extern IntPtr GetModuleHandle([MarshalAs(UnmanagedType.LPWStr)]  string lpModuleName);

		private delegate bool IsWow64Process2Type(IntPtr processHandle, out ushort process, out ushort machine);

		/// <summary>
		/// Checks current Windows platform
		/// </summary>
		/// <returns>true if current machine is ARM based</returns>
		public static bool IsArm64()
		{
			// GetModuleHandle does not add a reference, so the handle needs no release.
			var kernel32 = GetModuleHandle("kernel32.dll");

			if (kernel32 == IntPtr.Zero)
			{
				return false;
			}

			var isWow64Process2Address = GetProcAddress(kernel32, "IsWow64Process2");
			if (isWow64Process2Address == IntPtr.Zero)
			{
				return false;
			}

			var isWow64Process2 = (IsWow64Process2Type)Marshal.GetDelegateForFunctionPointer(
				isWow64Process2Address,
				typeof(IsWow64Process2Type));

			if (isWow64Process2 == null)
			{
				return false;
			}

			bool result;
			ushort processMachine, nativeMachine;
			// GetCurrentProcess returns a pseudo-handle that needs no closing. nativeMachine
			// describes the host even when this process runs under emulation.
			result = isWow64Process2(GetCurrentProcess(), out processMachine, out nativeMachine);

			if (!result)
			{
				return false;
			}

			// 0xAA64 is the native machine value this method treats as ARM64.
			return nativeMachine == 0xAA64;
		}
    }
}

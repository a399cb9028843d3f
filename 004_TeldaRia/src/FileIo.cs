using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace TeldaRia {
	/// <summary>
	/// Accesses host: Open files and devices.
	/// </summary>
	internal sealed class FileIo {
		/// <summary>
		/// Access, share and creation values for CreateFile and DeviceIoControl, taken from
		/// winbase.h and winnt.h.
		/// </summary>
		internal static class NativeMethods {
			// API declarations relating to file I/O.
			#region API Declarations
			// from winbase.h
			internal const Int32 FILE_FLAG_OVERLAPPED = 0x40000000;
			// from winnt.h
			internal const UInt32 GENERIC_READ = 0x80000000;
			internal const UInt32 GENERIC_WRITE = 0x40000000;
			internal const Int32 INVALID_HANDLE_VALUE = -1;
			internal const Int32 OPEN_EXISTING = 0x3;
			internal const Int32 FILE_ATTRIBUTE_NORMAL = 0x00000080;
			internal const Int32 FILE_SHARE_READ = 1;
			internal const Int32 FILE_SHARE_WRITE = 2;

			/// <summary>
			/// Builds a device I/O control code from the device type, function code,
			/// buffering method and required access.
			/// </summary>
			/// <remarks>(DeviceType &lt;&lt; 16) | (Access &lt;&lt; 14) | (Function &lt;&lt; 2) | Method</remarks>
			public static UInt32 CTL_CODE(UInt32 DeviceType, UInt32 Function, UInt32 Method, UInt32 Access) {
				// Example: DeviceType 0x22, Function 0x800, Method 0, Access 0 gives 0x220000 |
				// 0x2000 = 0x222000.
				return ((DeviceType << 16) | (Access << 14) | (Function << 2) | Method);
			}

			/// <summary>
			/// Only one of these values goes into the two low bits of a control code.
			/// </summary>
			[Flags]
			public enum EMethod : uint {
				Buffered = 0,
				InDirect = 1,
				OutDirect = 2,
				Neither = 3
			}

			/// <summary>
			/// On failure the returned SafeFileHandle reports IsInvalid. Disposing the handle
			/// closes it.
			/// </summary>
			[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
			internal static extern SafeFileHandle CreateFile(
				string lpFileName,
				UInt32 dwDesiredAccess,
				Int32 dwShareMode,
				IntPtr lpSecurityAttributes,
				Int32 dwCreationDisposition,
				Int32 dwFlagsAndAttributes,
				IntPtr hTemplateFile);

			[DllImport(
				"kernel32.dll",
				ExactSpelling = true,
				CharSet = CharSet.Auto,
				SetLastError = true)]
			internal static extern Boolean DeviceIoControl
			(SafeFileHandle hDevice,
			 UInt32 dwIoControlCode,
			 IntPtr lpInBuffer,
			 UInt32 nInBufferSize,
			 IntPtr lpOutBuffer,
			 UInt32 nOutBufferSize,
			 out UInt32 lpBytesReturned,
			 IntPtr lpOverlapped);
			#endregion
		}
	}
}

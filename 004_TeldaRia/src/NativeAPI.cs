/*
 * Finds Plug and Play devices through WMI and opens a raw handle to one of their device
 * interfaces. Each Open method scans Win32_PnPEntity for a device ID containing two fixed
 * substrings. It turns backslashes in that ID into '#', prefixes "\\?\", appends an interface GUID
 * and calls CreateFile. The first handle that opens is returned, and the caller owns it and must
 * release it with CloseHandle. IntPtr.Zero is returned when nothing opens. Instance creates a
 * single object on first access.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace TeldaRia {
	class NativeAPI {
		private static NativeAPI _instance = null;
		public static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern IntPtr CreateFile(
			  string filename,
			  FileAccess access,
			  FileShare sharing,
			  IntPtr SecurityAttributes,
			  FileMode mode,
			  FileOptions options,
			  IntPtr template);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool DeviceIoControl(
			IntPtr device,
			uint ctlcode,
			ref byte inbuffer,
			Int32 inbuffersize,
			IntPtr outbuffer,
			Int32 outbufferSize,
			IntPtr bytesreturned,
			IntPtr overlapped);

		[DllImport("kernel32.dll")]
		public static extern void CloseHandle(IntPtr hdl);

		[DllImport("QuavilorFirmware.dll")]
		private static extern void TurnOnShutdownLED();

		public static NativeAPI Instance {
			get {
				if (_instance == null)
					_instance = new NativeAPI();
				return _instance;
			}
		}

		public static IntPtr OpenSAFIDriver() {
			using ManagementObjectSearcher finder = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
			using ManagementObjectCollection found = finder.Get();
			foreach (ManagementObject env in found) {
				// Example: the ID "ROOT\ABC\0000" becomes "ROOT#ABC#0000", giving the path
				// "\\?\ROOT#ABC#0000#{guid}".
				string devid = env["DeviceID"].ToString();
				if (devid.Contains("SAM") && devid.Contains("0701")) {
					devid = devid.Replace("\\", "#");

					string full_dev = @"\\?\" + devid + "#" + @"{FD9FF848-46D1-4CE7-8940-6DF2F1E6EFF6}";
					//SAFI driver interface 1830
					IntPtr fileHandle = CreateFile(full_dev, 0, FileShare.ReadWrite, IntPtr.Zero,
						FileMode.Open, System.IO.FileOptions.None, IntPtr.Zero);

					// If opening fails, the loop moves on to the next matching entity.
					if (fileHandle != INVALID_HANDLE_VALUE) {
						return fileHandle;
					}
					CloseHandle(fileHandle);
					fileHandle = IntPtr.Zero;
				}
			}
			// Zero, not INVALID_HANDLE_VALUE, tells the caller that no device was opened.
			return IntPtr.Zero;
		}

		public static IntPtr OpenEmuECDriver() {
			using ManagementObjectSearcher finder = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");
			using ManagementObjectCollection found = finder.Get();
			foreach (ManagementObject env in found) {
				string devid = env["DeviceID"].ToString();
				if (devid.Contains("EMEC") && devid.Contains("0001")) {
					devid = devid.Replace("\\", "#");

					string full_dev = @"\\?\" + devid + "#" + @"{e5a92ef2-3663-46c0-b8fe-cc128dbf1304}";
					//EmuEC driver interface 1830
					IntPtr fileHandle = CreateFile(full_dev, 0, FileShare.ReadWrite, IntPtr.Zero,
						FileMode.Open, System.IO.FileOptions.None, IntPtr.Zero);

					if (fileHandle != INVALID_HANDLE_VALUE) {
						return fileHandle;
					}
					CloseHandle(fileHandle);
					fileHandle = IntPtr.Zero;
				}
			}
			return IntPtr.Zero;
		}
	}
}

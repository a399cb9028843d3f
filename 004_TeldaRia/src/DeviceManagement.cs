using System;
using System.Runtime.InteropServices;

namespace TeldaRia {
	/// <summary>
	/// Registers for event notification
	/// when a device attached or removed.
	/// </summary>
	internal sealed class DeviceManagement {
		/// <summary>
		/// Constants and P/Invoke signatures copied from dbt.h, WinUser.h and setupapi.h. The
		/// values must match the Windows headers exactly.
		/// </summary>
		internal static class NativeMethods {
			// API declarations relating to device management.
			#region API Declarations

			// from dbt.h
			internal const Int32 DBT_DEVICEARRIVAL = 0x8000;
			// System detected a new device        
			internal const Int32 DBT_DEVICEREMOVECOMPLETE = 0x8004;
			// Device is gone      
			internal const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5;
			// Class of devices.
			internal const Int32 DBT_DEVTYP_HANDLE = 6;
			// File system handle.
			// from Dbt.h
			internal const Int32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
			internal const Int32 DEVICE_NOTIFY_SERVICE_HANDLE = 1;
			internal const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0;
			// from WinUser.h

			// Message indicating something happened to the device.
			internal const Int32 WM_DEVICECHANGE = 0x219;

			// from setupapi.h
			internal const Int32 DIGCF_PRESENT = 2;
			internal const Int32 DIGCF_DEVICEINTERFACE = 16;

			/// <summary>
			/// Layout for reading an arriving device's notification: the class GUID as 16 raw bytes
			/// and a fixed 255-character name buffer. With CharSet.Auto, Char marshals as UTF-16 on
			/// NT.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
			internal class DEV_BROADCAST_DEVICEINTERFACE_1 {
				internal Int32 dbcc_size;
				internal Int32 dbcc_devicetype;
				internal Int32 dbcc_reserved;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
				internal Byte[] dbcc_classguid;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
				internal Char[] dbcc_name;
			}

			/// <summary>
			/// Fixed part used as the registration filter. dbcc_name stands for the first character
			/// of a variable-length name, so Marshal.SizeOf covers the header, one character and
			/// any padding.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			internal class DEV_BROADCAST_DEVICEINTERFACE {
				internal Int32 dbcc_size;
				internal Int32 dbcc_devicetype;
				internal Int32 dbcc_reserved;
				internal Guid dbcc_classguid;
				internal Int16 dbcc_name;
			}

			/// <summary>
			/// Common header at the start of every broadcast. Read dbch_devicetype first to decide
			/// which full structure the message holds.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			internal class DEV_BROADCAST_HDR {
				internal Int32 dbch_size;
				internal Int32 dbch_devicetype;
				internal Int32 dbch_reserved;
			}

			[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			internal static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, Int32 Flags);

			[DllImport("setupapi.dll", SetLastError = true)]
			internal static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid ClassGuid, IntPtr hwndParent);

			[DllImport("setupapi.dll", SetLastError = true)]
			internal static extern Int32 SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

			[DllImport(
				"setupapi.dll",
				SetLastError = true)]
			internal static extern Boolean SetupDiEnumDeviceInterfaces
			(IntPtr DeviceInfoSet,
			 IntPtr DeviceInfoData,
			 ref Guid InterfaceClassGuid,
			 Int32 MemberIndex,
			 ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

			[DllImport(
				"setupapi.dll",
				CharSet = CharSet.Auto,
				SetLastError = true)]
			internal static extern IntPtr SetupDiGetClassDevs
			(ref System.Guid ClassGuid,
			 IntPtr Enumerator,
			 IntPtr hwndParent,
			 Int32 Flags);

			[DllImport(
				"setupapi.dll",
				CharSet = CharSet.Auto,
				SetLastError = true)]
			internal static extern Boolean SetupDiGetDeviceInterfaceDetail
			(IntPtr DeviceInfoSet,
			 ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
			 IntPtr DeviceInterfaceDetailData,
			 Int32 DeviceInterfaceDetailDataSize,
			 ref Int32 RequiredSize,
			 IntPtr DeviceInfoData);

			[DllImport("user32.dll", SetLastError = true)]
			internal static extern Boolean UnregisterDeviceNotification(IntPtr Handle);

			/// <summary>
			/// cbSize must be set to Marshal.SizeOf before use. Because of the IntPtr field, the
			/// size differs between 32-bit (28) and 64-bit (32) processes.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			internal struct SP_DEVICE_INTERFACE_DATA {
				internal Int32 cbSize;
				internal Guid InterfaceClassGuid;
				internal Int32 Flags;
				internal IntPtr Reserved;
			}

			/// <summary>
			/// FindDeviceFromGuid builds this layout by hand in a raw buffer because DevicePath has
			/// a variable length.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			internal struct SP_DEVICE_INTERFACE_DETAIL_DATA {
				internal Int32 cbSize;
				internal String DevicePath;
			}

			[StructLayout(LayoutKind.Sequential)]
			internal struct SP_DEVINFO_DATA {
				internal Int32 cbSize;
				internal Guid ClassGuid;
				internal Int32 DevInst;
				internal Int32 Reserved;
			}
			#endregion
		}

		/// <summary>
		/// Uses a GUID to identify a particular type of device.
		/// </summary>
		/// <param name="myGuid">
		/// An interface class GUID . 
		/// </param>
		/// <param name="devicePathName">
		/// A pointer to a null-terminated string that contains a device path that Windows can pass to the CreateFile function
		/// to obtain a handle to the device. Returns the device path name, which will be used
		/// to compare to the names of devices that cause device events.
		/// </param>
		/// <returns>
		/// True on success, False on failure.
		/// </returns>
		internal Boolean FindDeviceFromGuid(Guid myGuid, ref String devicePathName) {
			Int32 bufferSize = 0;
			IntPtr detailDataBuffer = IntPtr.Zero;
			IntPtr deviceInfoSet = IntPtr.Zero;
			Boolean status = false;

			NativeMethods.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();

			try {
				// Get a handle to a device information set for all installed devices.
				deviceInfoSet = NativeMethods.SetupDiGetClassDevs
					(ref myGuid,
					 IntPtr.Zero,
					 IntPtr.Zero,
					 (NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE));
				// foundDevice stays true once any interface is seen. The loop runs until
				// enumeration fails, so devicePathName ends with the path of the last interface
				// found.
				Boolean foundDevice = false;
				Int32 deviceIndex = 0;

				// SetupDiEnumDeviceInterfaces rejects the structure if cbSize is not set before
				// the first call.
				deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);

				// MemberIndex is zero-based. The first index that returns false ends the loop.
				do {
					// Begin with 0 and increment through the device information set until
					// no more devices are available.

					status = NativeMethods.SetupDiEnumDeviceInterfaces
						(deviceInfoSet,
						 IntPtr.Zero,
						 ref myGuid,
						 deviceIndex,
						 ref deviceInterfaceData);

					// Find out if a device information set was retrieved.
					if (!status) {
					}
					// An error occurred getting device information.

					else {
						// A device is present.  Retrieve data for it.
						NativeMethods.SetupDiGetDeviceInterfaceDetail(
							deviceInfoSet,
							ref deviceInterfaceData,
							IntPtr.Zero, // Not yet allocated
							0, // Set output buffer length to zero
							ref bufferSize, // Receive required buffer size
							IntPtr.Zero); // Not interested in the specific dev-node

						// Release the buffer of the previous device before allocating a new one.
						if (detailDataBuffer != IntPtr.Zero) {
							Marshal.FreeHGlobal(detailDataBuffer);
						}

						// It failed, presumably with ERROR_INSUFFICIENT_BUFFER,
						// because we haven't allocated a buffer yet and passed IntPtr.Zero
						// as an initial value.  Allocate a buffer of the required length.
						detailDataBuffer = Marshal.AllocHGlobal(bufferSize);

						// Store cbSize in the buffer.  The method expects the size of the fixed
						// part of the structure, which shouldn't include any padding after the last used byte.
						// If pointers are 4 bytes, the size is 4 (for the device path size) + SystemDefaultCharSize.
						// If pointers are 8 bytes, the size is 8.
						Marshal.WriteInt32(detailDataBuffer, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

						// Call SetupDiGetDeviceInterfaceDetail again.
						// This time, pass a pointer to DetailDataBuffer
						// and the returned required buffer size.
						NativeMethods.SetupDiGetDeviceInterfaceDetail(
							deviceInfoSet,
							ref deviceInterfaceData,
							detailDataBuffer,
							bufferSize,
							ref bufferSize,
							IntPtr.Zero);

						// DevicePath begins right after the 4-byte cbSize field. For example, a
						// buffer at 0x1000 has its path at 0x1004.
						IntPtr tempData = new IntPtr(detailDataBuffer.ToInt64() + 4);
						// Auto reads UTF-16 on NT, which matches the CharSet.Auto import of
						// SetupDiGetDeviceInterfaceDetail.
						devicePathName = Marshal.PtrToStringAuto(tempData);

						// Get the device path name from Detail Section

						foundDevice = true;
					}

					deviceIndex += 1;
				} while (!(status == false));

				// When no interface is present, this returns false and devicePathName keeps its
				// incoming value.
				return foundDevice;
			} finally {
				// Free any memory allocated.
				if (detailDataBuffer != IntPtr.Zero) {
					// Free the memory used by DetailDataBuffer.
					Marshal.FreeHGlobal(detailDataBuffer);
				}

				// Free the memory used by the device information set.
				if (deviceInfoSet != IntPtr.Zero) {
					NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
				}
			}
		}

		/// <summary>
		///Requests device notifications.       
		/// </summary>
		/// <param name="devicePathName">
		/// A pointer to a string that contains the device path. 
		///Used with the IsDeviceMatch method to determine whether a newly arrived device
		/// is the same one as originally detected by the application.
		/// </param>
		/// <param name="formHandle">
		/// Form handles
		///Window handle that will receive device events.
		/// </param>
		/// <param name="classGuid">
		/// An interface class GUID.
		/// </param>
		/// <param name="deviceNotificationHandle">
		/// A handle used when requesting notification about a device.
		/// </param>
		/// <returns>
		/// True on success, False on failure.
		/// </returns>
		internal Boolean RegisterForDeviceNotifications(String devicePathName, IntPtr formHandle, Guid classGuid, ref IntPtr deviceNotificationHandle) {
			NativeMethods.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new NativeMethods.DEV_BROADCAST_DEVICEINTERFACE();
			IntPtr devBroadcastDeviceInterfaceBuffer = IntPtr.Zero;
			try {
				// dbcc_size tells the system how many bytes of the filter to read.
				Int32 size = Marshal.SizeOf(devBroadcastDeviceInterface);
				devBroadcastDeviceInterface.dbcc_size = size;
				devBroadcastDeviceInterface.dbcc_devicetype = NativeMethods.DBT_DEVTYP_DEVICEINTERFACE;
				devBroadcastDeviceInterface.dbcc_reserved = 0;

				// Notifications are limited to this one interface class. Flags 0 is
				// DEVICE_NOTIFY_WINDOW_HANDLE, so formHandle must be a window handle.
				devBroadcastDeviceInterface.dbcc_classguid = classGuid;

				devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);
				Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

				// Register for notifications.
				deviceNotificationHandle = NativeMethods.RegisterDeviceNotification(formHandle, devBroadcastDeviceInterfaceBuffer, 0);

				Marshal.PtrToStructure(devBroadcastDeviceInterfaceBuffer, devBroadcastDeviceInterface);

				// A zero handle means registration failed. Because SetLastError is set,
				// Marshal.GetLastWin32Error holds the reason.
				if (deviceNotificationHandle.ToInt64() == IntPtr.Zero.ToInt64()) {
					return false;
				}

				return true;
			} finally {
				// Free the memory used by the buffer.
				if (devBroadcastDeviceInterfaceBuffer != IntPtr.Zero) {
					// The filter is only needed during the registration call, so it is freed on
					// success as well as on failure.
					Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
				}
			}
		}

		/// <summary>
		/// Stops device notifications.
		/// </summary>
		/// <param name="deviceNotificationHandle">
		/// A handle returned by a prior call to RegisterForDeviceNotifications.
		/// </param>
		internal void StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle) {
			// Pass only a handle returned by RegisterForDeviceNotifications. The result of the
			// unregister call is not checked.
			NativeMethods.UnregisterDeviceNotification(deviceNotificationHandle);
		}
	}
}

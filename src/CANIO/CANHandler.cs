/*
 * Loads a native CAN driver library at run time, binds its exports to delegates and wraps them in
 * a small API for starting, stopping, reading and sending frames. The constructor resolves five
 * exports the class needs and one optional setup export. If any needed export is missing it
 * unloads the library again, so IsOpen is the test for a usable instance. The load and each call
 * to a driver export are bracketed by SaveFpuFlags and RestoreFpuFlags, which share the single
 * field mun_fpuFlags, so these calls must not nest. Cycle drains the driver into an internal queue
 * that GetMessage empties oldest first; the expected order is construct, Start or Bitrate, Cycle,
 * GetMessage and SendMessage, then Stop and Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Runtime.InteropServices;

namespace CANIO
{
	public class CANHandler
	{
		/// <summary>
		/// Each delegate mirrors one driver export with the Winapi calling convention; the callers
		/// in this class treat a return of 0 as success and anything else as failure.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		[return: MarshalAs(UnmanagedType.I4)]
		private delegate int CAN_Bitrate_Delegate([Out] Int32 os32_baud);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		[return: MarshalAs(UnmanagedType.I4)]
		private delegate int CAN_Exit_Delegate();

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		[return: MarshalAs(UnmanagedType.I4)]
		private delegate int CAN_Init_Delegate();

		/// <summary>
		/// The driver fills the structure the pointer refers to. Cycle passes the address of a
		/// stack variable, which is why this delegate and its callers are unsafe.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		[return: MarshalAs(UnmanagedType.I4)]
		private unsafe delegate int CAN_Read_extMsg_Delegate([In] [Out] CANMsg_ext* opt_msg);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		[return: MarshalAs(UnmanagedType.I4)]
		private unsafe delegate int CAN_Send_extMsg_Delegate([Out] CANMsg_ext* opt_msg);

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		[return: MarshalAs(UnmanagedType.I4)]
		private delegate int CANext_InterfaceSetup_Delegate([Out] byte ou8_channel);

		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibrary(string dllToLoad);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

		[DllImport("kernel32.dll")]
		private static extern bool FreeLibrary(IntPtr hModule);

		/// <summary>
		/// Used once after loading to record the full path of the module actually loaded, which
		/// DllLoaded reports.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern uint GetModuleFileName(IntPtr hModule, StringBuilder result, uint size);

		// The driver library changes the FPU precision flags, which crashes the application in .NET.
		// The flags are saved before and restored after every call into the library through _controlfp
		// from MSVCRT; the _controlfp style setting is ignored on ARM and x64 platforms.
		[DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl)]
		private static extern uint _controlfp(uint newcw, uint mask);

		/// <summary>
		/// oc_dllName may be a bare file name or a path. For a path, the current directory is
		/// switched to the library's folder only for the duration of LoadLibrary and then put back.
		/// </summary>
		public CANHandler(string oc_dllName = "stwpeak2.dll")
		{
			string oc_dll = oc_dllName;

			// GetDirectoryName yields an empty string for a bare name such as the default, so the
			// directory is left alone in that case.
			string oc_dir = System.IO.Path.GetDirectoryName(oc_dll);
			string oc_curDir = System.IO.Directory.GetCurrentDirectory();
			if ((oc_dir != "") && (oc_curDir != oc_dir))
			{
				System.IO.Directory.SetCurrentDirectory(oc_dir);
			}

			// Loading runs the library's own start-up code, so the FPU guard is needed here as
			// well as around later calls.
			SaveFpuFlags();
			mpsn_dllHandle = LoadLibrary(oc_dll);
			RestoreFpuFlags();

			if (oc_curDir != System.IO.Directory.GetCurrentDirectory())
			{
				System.IO.Directory.SetCurrentDirectory(oc_curDir);
			}

			// Runs at most once, because every path ends in break. It is skipped entirely when
			// LoadLibrary returned zero, which leaves IsOpen false.
			while (IsOpen)
			{
				// The path is read into a 256-character buffer; GetModuleFileName truncates a
				// longer one.
				StringBuilder s_dllLoaded = new StringBuilder(256);
				GetModuleFileName(mpsn_dllHandle, s_dllLoaded, (uint)s_dllLoaded.Capacity);
				mc_dllLoaded = s_dllLoaded.ToString();

				IntPtr runtimeAddress;
				// A missing required export calls Close, which frees the library and zeroes the
				// handle. IsOpen then reads false, so Start, Bitrate and Cycle do nothing
				// afterwards.
				runtimeAddress = GetProcAddress(mpsn_dllHandle, "CAN_Init");
				if (runtimeAddress == IntPtr.Zero)
				{
					Close();
					break;
				}
				// The delegate wraps a raw address inside the library and is only usable while the
				// library stays loaded.
				mpr_canInit = (CAN_Init_Delegate)Marshal.GetDelegateForFunctionPointer(runtimeAddress, typeof(CAN_Init_Delegate));

				runtimeAddress = GetProcAddress(mpsn_dllHandle, "CAN_Exit");
				if (runtimeAddress == IntPtr.Zero)
				{
					Close();
					break;
				}
				mpr_canExit = (CAN_Exit_Delegate)Marshal.GetDelegateForFunctionPointer(runtimeAddress, typeof(CAN_Exit_Delegate));

				runtimeAddress = GetProcAddress(mpsn_dllHandle, "CAN_Bitrate");
				if (runtimeAddress == IntPtr.Zero)
				{
					Close();
					break;
				}
				mpr_canBitrate = (CAN_Bitrate_Delegate)Marshal.GetDelegateForFunctionPointer(runtimeAddress, typeof(CAN_Bitrate_Delegate));

				runtimeAddress = GetProcAddress(mpsn_dllHandle, "CAN_Read_extMsg");
				if (runtimeAddress == IntPtr.Zero)
				{
					Close();
					break;
				}
				mpr_canRead = (CAN_Read_extMsg_Delegate)Marshal.GetDelegateForFunctionPointer(runtimeAddress, typeof(CAN_Read_extMsg_Delegate));

				runtimeAddress = GetProcAddress(mpsn_dllHandle, "CAN_Send_extMsg");
				if (runtimeAddress == IntPtr.Zero)
				{
					Close();
					break;
				}
				mpr_canSend = (CAN_Send_extMsg_Delegate)Marshal.GetDelegateForFunctionPointer(runtimeAddress, typeof(CAN_Send_extMsg_Delegate));

				// This export is optional. When it is absent, mpr_canSetup stays null, IsSetup is
				// false and Setup returns -1.
				runtimeAddress = GetProcAddress(mpsn_dllHandle, "CANext_InterfaceSetup");
				if (runtimeAddress != IntPtr.Zero)
				{
					mpr_canSetup = (CANext_InterfaceSetup_Delegate)Marshal.GetDelegateForFunctionPointer(runtimeAddress, typeof(CANext_InterfaceSetup_Delegate));
				}
				break;
			}
		}

		/// <summary>
		/// The finalizer unloads the library if Close was not called explicitly.
		/// </summary>
		~CANHandler()
		{
			Close();
		}

		/// <summary>
		/// Calls CAN_Init only when the library is loaded and not yet initialized, so a second
		/// Start is harmless and just reports the current state.
		/// </summary>
		public bool Start()
		{
			if (IsOpen && !IsGood)
			{
				SaveFpuFlags();
				mq_initialized = mpr_canInit() == 0;
				RestoreFpuFlags();
			}
			return IsGood;
		}

		/// <summary>
		/// A non-zero return from CAN_Exit leaves the handler marked initialized and makes Stop
		/// return false.
		/// </summary>
		public bool Stop()
		{
			if (IsGood) 
			{
				SaveFpuFlags();
				mq_initialized = (mpr_canExit() != 0);
				RestoreFpuFlags();
			}
			return !IsGood; 
		}

		/// <summary>
		/// Stops first if needed, then frees the library. A second call finds the handle zero and
		/// does nothing.
		/// </summary>
		public void Close()
		{
			if (IsOpen)
			{
				if (IsGood)
				{
					Stop();
				}
				mpr_canSetup = null;
				FreeLibrary(mpsn_dllHandle);
				mpsn_dllHandle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Reads frames until the driver returns non-zero and appends each successful one to the
		/// queue as a CANMsg. Nothing is read unless the handler is initialized.
		/// </summary>
		public void Cycle()
		{
			if (IsGood)
			{
				unsafe
				{
					int s32_result;
					do
					{
						CANMsg_ext qt_msg;
						SaveFpuFlags();
						s32_result = mpr_canRead(&qt_msg);
						RestoreFpuFlags();
						if (s32_result == 0) { mc_listMsgs.Add(new CANMsg(ref qt_msg)); }
					} while (s32_result == 0);
				}
			}
		}

		/// <summary>
		/// Removes and returns the oldest queued frame, or null when the queue is empty.
		/// </summary>
		public CANMsg GetMessage()
		{
			if (mc_listMsgs.Count > 0)
			{
				CANMsg c_msg = mc_listMsgs[0];
				mc_listMsgs.RemoveAt(0);
				return c_msg;
			}
			return null;
		}

		/// <summary>
		/// Returns false without touching the driver when not initialized. Otherwise it returns
		/// true only when CAN_Send_extMsg returns 0.
		/// </summary>
		public bool SendMessage(CANMsg oc_msg)
		{
			if (!IsGood) { return false; }
			unsafe
			{
				CANMsg_ext qt_msg = oc_msg.Raw();
				SaveFpuFlags();
				bool q_result = (mpr_canSend(&qt_msg) == 0);
				RestoreFpuFlags();
				return q_result;
			}
		}

		/// <summary>
		/// Always passes channel 0 and returns the driver's result unchanged; the main window
		/// reloads the library when this is 1.
		/// </summary>
		public int Setup()
		{
			if (IsSetup)
			{
				SaveFpuFlags();
				int s32_result = mpr_canSetup(0);
				RestoreFpuFlags();
				return s32_result;
			}
			return -1;
		}

		/// <summary>
		/// Works on an open library even before Start. A successful call marks the handler
		/// initialized, so Bitrate can stand in for Start, as J1939Handler does with 250.
		/// </summary>
		public bool Bitrate(ushort ou16_baudrate)
		{
			if (IsOpen)
			{
				SaveFpuFlags();
				bool q_result = (mpr_canBitrate(ou16_baudrate) == 0);
				RestoreFpuFlags();
				if (!IsGood && q_result)
				{
					mq_initialized = true;
				}
				return q_result;
			}
			return false;
		}

		private void SaveFpuFlags()
		{
           // A mask of 0 makes _controlfp return the current control word without changing it.
           mun_fpuFlags = _controlfp(0, 0);
		}

		private void RestoreFpuFlags()
		{
			// The full mask writes every bit of the saved word back.
			_controlfp(mun_fpuFlags, 0xffffffff);
		}

		public int Count { get { return mc_listMsgs.Count; } }

		public bool IsGood { get { return mq_initialized; } }

		public bool IsOpen { get { return mpsn_dllHandle != IntPtr.Zero; } }

		public bool IsSetup { get { return mpr_canSetup != null; } }

		public string DllLoaded { get { return mc_dllLoaded; } }

		/// <summary>
		/// Queue filled by Cycle and emptied from the front by GetMessage.
		/// </summary>
		private List<CANMsg> mc_listMsgs = new List<CANMsg>();

		private CAN_Init_Delegate mpr_canInit;
		private CAN_Exit_Delegate mpr_canExit;
		private CAN_Bitrate_Delegate mpr_canBitrate;
		private CAN_Read_extMsg_Delegate mpr_canRead;
		private CAN_Send_extMsg_Delegate mpr_canSend;
		private CANext_InterfaceSetup_Delegate mpr_canSetup;
		/// <summary>
		/// Set by a successful Start or Bitrate and cleared by a successful Stop; IsGood reports
		/// it.
		/// </summary>
		private bool mq_initialized = false;
		private IntPtr mpsn_dllHandle = IntPtr.Zero;
		private string mc_dllLoaded;
		private uint mun_fpuFlags = 0;
    }
}

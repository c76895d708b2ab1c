/*
 * Declares the winscard entry points and the constants that SmartReader passes to them. Every call
 * returns its result code as IntPtr, and callers cast it to int, where 0 means success.
 */
using System;
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.ApduCommon
{
	/// <summary>
	/// PC/SC (winscard). DWORD, LONG and the handles are declared pointer-sized, as they are in
	/// pcsclite on 64-bit Linux; Mono maps winscard.dll to libpcsclite.so.1 through the dllmap
	/// in the assembly's .dll.config.
	/// </summary>
	public static class WinApi
	{
		private const string WinSCard = "winscard.dll";

		public const int ScopeSystem = 2;
		public const int ShareShared = 2;
		public const int LeaveCard = 0;
		/// <summary>
		/// unchecked, because the code is above int.MaxValue and so becomes a negative int. It is
		/// compared with the cast result of SCardListReaders.
		/// </summary>
		public const int NoReadersAvailable = unchecked((int)0x8010002E);

		public enum Protocol
		{
			/// <summary>
			/// In PC/SC, T0 is 1 and T1 is 2, so 3 lets the card use either; the protocol actually
			/// chosen comes back from SCardConnect.
			/// </summary>
			T0OrT1 = 3,
		}

		/// <summary>
		/// Sequential layout keeps the native field order, protocol then structure length, which
		/// Transmit fills in.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct ScardIoRequest
		{
			public IntPtr Protocol;
			public IntPtr PciLength;
		}

		[DllImport(WinSCard, CharSet = CharSet.Ansi)]
		public static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

		[DllImport(WinSCard, CharSet = CharSet.Ansi)]
		public static extern IntPtr SCardReleaseContext(IntPtr context);

		/// <summary>
		/// A null groups value asks for readers of all groups; names come back as raw bytes for the
		/// caller to decode.
		/// </summary>
		[DllImport(WinSCard, CharSet = CharSet.Ansi)]
		public static extern IntPtr SCardListReaders(IntPtr context, string groups, byte[] readers, ref IntPtr readersLength);

		[DllImport(WinSCard, CharSet = CharSet.Ansi)]
		public static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr preferredProtocols,
			out IntPtr card, out IntPtr activeProtocol);

		[DllImport(WinSCard, CharSet = CharSet.Ansi)]
		public static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);

		[DllImport(WinSCard, CharSet = CharSet.Ansi)]
		public static extern IntPtr SCardTransmit(IntPtr card, ref ScardIoRequest sendPci, byte[] sendBuffer, IntPtr sendLength,
			IntPtr receivePci, byte[] receiveBuffer, ref IntPtr receiveLength);
	}
}

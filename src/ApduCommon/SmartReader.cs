/*
 * Wraps PC/SC for one card reader. A resource-manager context comes first, then a card connection
 * inside it, then command/response exchanges over that connection. EstablishResourceManagerContext
 * must therefore run before CardConnect, and CardConnect before Transmit. Dispose drops the card
 * first and then releases the context. GetReaderNames uses a short-lived instance of its own.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.ApduCommon
{
	/// <summary>Считыватель смарт-карт через PC/SC.</summary>
	public sealed class SmartReader : IDisposable
	{
		/// <summary>A response can pass 256 bytes of data, so the buffer is larger.</summary>
		private const int ReceiveBufferSize = 4096;
		/// <summary>
		/// Zero means no context yet; the other handles are only valid while this one is.
		/// </summary>
		private IntPtr context;
		/// <summary>
		/// Zero means not connected; Transmit checks this.
		/// </summary>
		private IntPtr card;
		private IntPtr activeProtocol;

		/// <summary>Возвращает имена всех подключённых считывателей.</summary>
		public static string[] GetReaderNames()
		{
			using (var reader = new SmartReader())
			{
				reader.EstablishResourceManagerContext();
				var length = IntPtr.Zero;
				// The first call passes no buffer and only learns the size the name list needs;
				// the second call fills a buffer of that size.
				var result = (int)WinApi.SCardListReaders(reader.context, null, null, ref length);
				// No reader present gives an empty array instead of an exception.
				if (result == WinApi.NoReadersAvailable)
				{
					return new string[0];
				}
				Check(result);
				var buffer = new byte[(long)length];
				Check((int)WinApi.SCardListReaders(reader.context, null, buffer, ref length));
				// The list is names separated by '\0' and closed by an extra '\0'; removing empty
				// entries drops the terminators.
				return Encoding.ASCII.GetString(buffer, 0, (int)length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
			}
		}

		public void EstablishResourceManagerContext()
		{
			// A second call keeps the existing context.
			if (context != IntPtr.Zero)
			{
				return;
			}
			Check((int)WinApi.SCardEstablishContext((IntPtr)WinApi.ScopeSystem, IntPtr.Zero, IntPtr.Zero, out context));
		}

		public void CardConnect(string readerName, WinApi.Protocol protocol)
		{
			// Connecting again first drops any earlier card connection.
			CardDisconnect();
			Check((int)WinApi.SCardConnect(context, readerName, (IntPtr)WinApi.ShareShared, (IntPtr)protocol, out card, out activeProtocol));
		}

		public void CardDisconnect()
		{
			if (card == IntPtr.Zero)
			{
				return;
			}
			// The disconnect result is ignored, and the handle is cleared either way.
			WinApi.SCardDisconnect(card, (IntPtr)WinApi.LeaveCard);
			card = IntPtr.Zero;
		}

		/// <summary>Sends the command; the last two bytes of the answer are its status word.</summary>
		public ApduResponse Transmit(ApduCommand command)
		{
			if (card == IntPtr.Zero)
			{
				throw Drivers.Exceptions.WinSCardException(PluginResources.WinSCardErrorNotConnected);
			}
			var sendBuffer = command.ToBytes();
			var sendPci = new WinApi.ScardIoRequest { Protocol = activeProtocol, PciLength = (IntPtr)Marshal.SizeOf(typeof(WinApi.ScardIoRequest)) };
			var receiveBuffer = new byte[ReceiveBufferSize];
			var receiveLength = (IntPtr)receiveBuffer.Length;
			// receiveLength goes in as the buffer's capacity and comes back as the number of bytes
			// received.
			Check((int)WinApi.SCardTransmit(card, ref sendPci, sendBuffer, (IntPtr)sendBuffer.Length, IntPtr.Zero, receiveBuffer, ref receiveLength));
			var length = (int)receiveLength;
			if (length < 2)
			{
				throw Drivers.Exceptions.WinSCardException(PluginResources.WrongFmResponseFormat);
			}
			return new ApduResponse
			{
				Status = (ushort)(receiveBuffer[length - 2] << 8 | receiveBuffer[length - 1]),
				Data = receiveBuffer.Take(length - 2).ToArray()
			};
		}

		public void Dispose()
		{
			CardDisconnect();
			if (context != IntPtr.Zero)
			{
				WinApi.SCardReleaseContext(context);
				context = IntPtr.Zero;
			}
		}

		private static void Check(int result)
		{
			if (result != 0)
			{
				throw Drivers.Exceptions.WinSCardException(result);
			}
		}
	}
}

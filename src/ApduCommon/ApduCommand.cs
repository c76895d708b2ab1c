namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.ApduCommon
{
	/// <summary>Команда смарт-карте (APDU).</summary>
	public sealed class ApduCommand
	{
		public ApduCommand(byte cla, byte ins, byte p1, byte p2, byte[] data, byte le)
		{
			Cla = cla;
			Ins = ins;
			P1 = p1;
			P2 = p2;
			Data = data ?? new byte[0];
			Le = le;
		}

		public byte Cla { get; }
		public byte Ins { get; }
		public byte P1 { get; }
		public byte P2 { get; }
		public byte[] Data { get; }
		public byte Le { get; }

		/// <summary>
		/// The header, then Lc and the data when there is data, then Le.
		/// </summary>
		public byte[] ToBytes()
		{
			var result = new byte[4 + (Data.Length > 0 ? 1 + Data.Length : 0) + 1];
			result[0] = Cla;
			result[1] = Ins;
			result[2] = P1;
			result[3] = P2;
			if (Data.Length > 0)
			{
				result[4] = (byte)Data.Length;
				Data.CopyTo(result, 5);
			}
			result[result.Length - 1] = Le;
			return result;
		}
	}

	/// <summary>Ответ смарт-карты: данные и слово состояния.</summary>
	public sealed class ApduResponse
	{
		public ushort Status { get; set; }
		public byte[] Data { get; set; }
	}
}

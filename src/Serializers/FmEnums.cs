/*
 * Codes of the fiscal module's applet and of its server. InstructionClass and ApduInstruction fill
 * the CLA and INS bytes of an ApduCommand, and FmInstructionErrorCode values are compared with
 * ApduResponse.Status. FmDeviceLifeCycle has no named members, so only cast values exist.
 */
namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers
{
	/// <summary>Класс инструкций (CLA) апплета фискального модуля.</summary>
	public enum InstructionClass : byte
	{
		/// <summary>
		/// The proprietary-class byte that the applet's commands carry.
		/// </summary>
		FiscalCard = 0x80,
	}

	/// <summary>Инструкции (INS) апплета фискального модуля.</summary>
	public enum ApduInstruction : byte
	{
		GetModuleInfo = 0x01,
		RegisterTransaction = 0x02,
		GetLastTransaction = 0x03,
		CloseBatch = 0x04,
		GetBatch = 0x05,
		GetBatchEx = 0x06,
		BatchRegistered = 0x07,
	}

	public enum FmTransactionType : byte
	{
		/// <summary>
		/// Cash or non-cash by sale or refund: a card refund is 3.
		/// </summary>
		CashSale = 0,
		NonCashSale = 1,
		CashRefund = 2,
		NonCashRefund = 3,
	}

	/// <summary>Уровень детализации: упрощенный, обычный (только итоги), детализированный.</summary>
	public enum FmDetailLevel : byte
	{
		Simple = 0,
		Normal = 1,
		Detailed = 2,
	}

	/// <summary>Стадия жизненного цикла модуля, как её сообщает модуль.</summary>
	public enum FmDeviceLifeCycle : byte
	{
	}

	/// <summary>Слова состояния, которыми модуль отказывает в команде.</summary>
	public enum FmInstructionErrorCode : ushort
	{
		/// <summary>
		/// Module-specific refusals numbered 0x9101 to 0x9111.
		/// </summary>
		FmWrongCounterNumber = 0x9101,
		FmWrongSignature = 0x9102,
		FmWrongBatchId = 0x9103,
		FmWrongCardUid = 0x9104,
		FmBatchIsOpened = 0x9105,
		FmCardIsNotInitialized = 0x9106,
		FmBatchRegistrationRequired = 0x9107,
		FmMaxBatchLimitExceeded = 0x9108,
		FmSystemInternalError = 0x9109,
		FmWrongTransactionId = 0x910A,
		FmWrongAmount = 0x910B,
		FmWrongVat = 0x910C,
		FmGlobalCounterOverflow = 0x910D,
		FmMaxAmountInBatchExceeded = 0x910E,
		FmMaxTransactionNumberExceeded = 0x910F,
		FmWrongServerCommandCode = 0x9110,
		FmCardIsNotActivated = 0x9111,
		/// <summary>
		/// These two lie in the ISO 7816 ranges, 0x6985 for conditions of use not satisfied and
		/// 0x6A88 for referenced data not found.
		/// </summary>
		SwCardIsNotDeactivated = 0x6985,
		SwNoOriginalReceipt = 0x6A88,
	}

	/// <summary>Коды ошибок сервера фискальных данных.</summary>
	public enum ServerErrorCode : byte
	{
		/// <summary>
		/// The codes start at 1, so 0 is no named member.
		/// </summary>
		ServerUnknownCommand = 1,
		ServerUnknownFiscalCardId = 2,
		ServerFiscalCardIsClosed = 3,
		ServerSystemInternalError = 4,
		ServerWrongSignature = 5,
		ServerBatchIsNotClosed = 6,
		ServerOlderBatchesShouldBeClosed = 7,
		ServerCardResetProhibited = 8,
		ServerParametersNotSet = 9,
		ServerBatchAndTransactionsDataDoesNotMatch = 10,
	}
}

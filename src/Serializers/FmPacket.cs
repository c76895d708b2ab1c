/*
 * Describes the binary packets exchanged with the fiscal module as plain classes annotated with
 * layout metadata. Request classes carry an FmRequestPacket attribute naming the instruction
 * class, instruction and P1/P2 bytes. Each laid-out member carries an FmField attribute with its
 * position, declared length, precision, prefix sizes and encoding. Derived packets extend a base
 * by adding members at further indices. Enums are stored as annotated byte fields behind
 * unannotated casting properties.
 */
using System;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers {
	/// <summary>
	/// Inherited = false means a derived class does not pick up this marker from its base through
	/// reflection. That is why every packet class below repeats [FmPacket] or a request attribute
	/// itself.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class FmPacketAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class FmRequestPacketAttribute : FmPacketAttribute
	{
		/// <summary>
		/// P1 and P2 stay 0 unless set in the attribute, and the with-receipt request differs from
		/// the plain one only by P1 = 1.
		/// </summary>
		public InstructionClass Cla;
		public ApduInstruction Ins;
		public byte P1, P2;
	}

	[AttributeUsage(AttributeTargets.Property |	AttributeTargets.Field)]
	public sealed class FmFieldAttribute : Attribute
	{
		/// <summary>
		/// Index gives each member's position, and gaps are allowed. FmTransactionResponse puts
		/// reserved1 at 10 and Signature at 20, so the receipt subclass can slot its 11 and 12 in
		/// between and keep the signature last.
		/// </summary>
		public int Index;
		/// <summary>
		/// A byte, so a declared size tops out at 255, and members declared without it keep the
		/// default 0.
		/// </summary>
		public byte Length;
		public byte Precision;
		public byte PrefixSizeInBytes;
		public byte PrefixSizeInNumber;
		public string EncodingName;
	}

	[FmPacket]
	public class FmBasePacket { }

	/// <summary>
	/// Базовый класс ответа на запрос
	/// </summary>
	[FmPacket]
	public class FmResponse : FmBasePacket
	{
		/// <summary>
		/// FmData has no FmField attribute, so it sits outside the indexed layout. For JSON it goes
		/// through the named converter instead of Json.NET's default Base64 string.
		/// </summary>
		[Newtonsoft.Json.JsonConverter(typeof(CommonUtils.ByteArrayHexConverter))]
		public byte[] FmData;
	}

	// ------------ info ------------ 

	[FmRequestPacket(Cla = InstructionClass.FiscalCard, Ins = ApduInstruction.GetModuleInfo)]
	public class FmGetModuleInfoRequest : FmBasePacket
	{
		/// <summary>
		/// A single shared instance serves every use, which works because this request has no
		/// fields to vary.
		/// </summary>
		public static FmGetModuleInfoRequest Instance = new FmGetModuleInfoRequest();
	}

	// ------------ register transaction ------------ 

	[FmRequestPacket(Cla = InstructionClass.FiscalCard, Ins = ApduInstruction.RegisterTransaction)]
	public class FmRegisterTransactionRequest : FmBasePacket
	{
		/// <summary>
		/// The annotated member is this byte, and the TransactionType property only casts it. A
		/// byte with no matching enum name still casts without error.
		/// </summary>
		[FmField(Index = 0)]
		protected byte TransactionTypeAsNumber;

		public FmTransactionType TransactionType { get { return (FmTransactionType)TransactionTypeAsNumber; } set { TransactionTypeAsNumber = (byte)value; } }

		[FmField(Index = 1, Length = 6)]
		public UInt64 Sum;

		[FmField(Index = 2, Length = 6)]
		public UInt64 VatSum;

		[FmField(Index = 3)]
		public DateTime? DateTime;
	}

	// ------------ register transaction with receipt ------------ 

	[FmRequestPacket(Cla = InstructionClass.FiscalCard, Ins = ApduInstruction.RegisterTransaction, P1 = 1)]
	public class FmRegisterTransactionWithReceiptRequest : FmRegisterTransactionRequest
	{
		[FmField(Index = 4)]
		public bool IsReceiptPresent;

		[FmField(Index = 5)]
		public byte[] ReceiptTextSha1;
	}

	// ------------ get last register transaction ------------ 

	[FmRequestPacket(Cla = InstructionClass.FiscalCard, Ins = ApduInstruction.GetLastTransaction)]
	public class FmGetLastTransactionRequest : FmBasePacket
	{
		public static FmGetLastTransactionRequest Instance = new FmGetLastTransactionRequest();
	}

	// ------------ close session ------------ 

	[FmRequestPacket(Cla = InstructionClass.FiscalCard, Ins = ApduInstruction.CloseBatch)]
	public class FmCloseSessionRequest : FmBasePacket {
		[FmField(Index = 0)]
		public DateTime? DateTime;
	}

	// ------------ get batch info ------------ 

	[FmRequestPacket(Cla = InstructionClass.FiscalCard, Ins = ApduInstruction.GetBatch)]
	public class FmGetBatchRequest : FmBasePacket {
		[FmField(Index = 0)]
		public UInt32 Number;
	}

	/// <summary>
	/// Has the same Number field as FmGetBatchRequest and differs only by instruction. The request
	/// attribute is repeated because it is not inherited.
	/// </summary>
	[FmRequestPacket(Cla = InstructionClass.FiscalCard, Ins = ApduInstruction.GetBatchEx)]
	public class FmGetBatchExRequest : FmGetBatchRequest { }

	// ------------ accept new batch data ------------

	[FmRequestPacket(Cla = InstructionClass.FiscalCard, Ins = ApduInstruction.BatchRegistered)]
	public class FmBatchRegisteredRequest : FmBasePacket {
		/// <summary>
		/// Length 151 matches the internal form below: 4 + 1 + 4 + 13 + 1 + 128 bytes. That sum
		/// uses the natural sizes of DeviceNumber, ServerCommandCode, Number and detailLevel and
		/// the declared sizes of Params and Signature.
		/// </summary>
		[FmField(Index = 0, Length = 151)]
		public byte[] Data;
	}

	/// <summary>
	/// Uses the same instruction class and code as FmBatchRegisteredRequest, but spells out the
	/// 151-byte payload field by field instead of as one block.
	/// </summary>
	[FmRequestPacket(Cla = InstructionClass.FiscalCard, Ins = ApduInstruction.BatchRegistered)]
	public class FmBatchRegisteredRequestInternal : FmBasePacket {
		[FmField(Index = 0)]
		public UInt32 DeviceNumber;

		[FmField(Index = 1)]
		public byte ServerCommandCode;

		[FmField(Index = 2)]
		public UInt32 Number;

		[FmField(Index = 3, Length = 13)]
		public byte[] Params;

		[FmField(Index = 4)]
		private byte detailLevel;
		public FmDetailLevel DetailLevel { get{ return (FmDetailLevel)detailLevel; } set{ detailLevel = (byte)value; } }

		[FmField(Index = 5, Length = 128)]
		public byte[] Signature;
	}

	// ------------ chequedata ------------ 

	[FmPacket]
	public class FmChequeSaleData : FmBasePacket {
		[FmField(Index = 0, PrefixSizeInBytes = 2, EncodingName = "UTF8")]
		public string Code;
		[FmField(Index = 1, PrefixSizeInBytes = 2, EncodingName = "UTF8")]
		public string Name;
		[FmField(Index = 2, Length = 5, Precision = 3)]
		public Decimal Amount;
		[FmField(Index = 3, Length = 6)]
		public UInt64 Price;
	}

	[FmPacket]
	public class FmChequeTaskData : FmBasePacket {
		[FmField(Index = 0)]
		public byte ProtocolVersion;
		/// <summary>
		/// Declares both a byte-size prefix of 4 and a count prefix of 2, whereas the arrays in the
		/// module-info response declare only a count prefix of 1.
		/// </summary>
		[FmField(Index = 1, PrefixSizeInBytes = 4, PrefixSizeInNumber = 2)]
		public FmChequeSaleData[] Sales;
	}

	// ------------ other data types ------------ 

	[FmPacket]
	public class FmZReportData : FmBasePacket
	{
		[FmField(Index = 0)]
		public UInt32 Number;

		[FmField(Index = 1)]
		public bool IsClosed;
	}

	[FmPacket]
	public class FmTotalsData : FmBasePacket {
		[FmField(Index = 0)]
		private byte transactionType;
		public FmTransactionType TransactionType { get { return (FmTransactionType)transactionType; } set { transactionType = (byte)value; } }

		/// <summary>
		/// Unlike the 6-byte sums in the transaction packets, Sum and VatSum here declare no
		/// Length.
		/// </summary>
		[FmField(Index = 1)]
		public ulong Sum;

		[FmField(Index = 2)]
		public ulong VatSum;

		[FmField(Index = 3)]
		public uint TransactionsCount;
	}

	// ------------ main responses ------------ 

	[FmPacket]
	public class FmGetModuleInfoResponse : FmResponse {
		[FmField(Index = 0)]
		public byte MajorVersion;
		[FmField(Index = 1)]
		public byte MinorVersion;
		[FmField(Index = 2)]
		public UInt32 DeviceNumber;
		[FmField(Index = 3)]
		private byte deviceLifeCycle;
		public FmDeviceLifeCycle DeviceLifeCycle { get { return (FmDeviceLifeCycle)deviceLifeCycle; } set { deviceLifeCycle = (byte)value; } }
		[FmField(Index = 4, PrefixSizeInBytes = 1, EncodingName = "ASCII")]
		public string SerialNumber;
		[FmField(Index = 5)]
		public UInt32 LastTransactionNumber;

		[FmField(Index = 6)]
		public UInt32 LastZReportNumber;

		[FmField(Index = 7)]
		public UInt64 MaxSumm;
		[FmField(Index = 8)]
		public UInt32 MaxTransactionCount;
		[FmField(Index = 9)]
		public bool IsTrial;
		[FmField(Index = 10)]
		public byte TotalsCount;
		[FmField(Index = 11, PrefixSizeInNumber = 1)]
		public FmZReportData[] Sessions;
		[FmField(Index = 12, PrefixSizeInNumber = 1)]
		public FmTotalsData[] Totals;
		[FmField(Index = 13)]
		private byte detailLevel;
		public FmDetailLevel DetailLevel { get { return (FmDetailLevel)detailLevel; } set { detailLevel = (byte)value; } }
	}

	[FmPacket]
	public class FmTransactionResponse : FmResponse {
		[FmField(Index = 0)]
		public UInt32 DeviceNumber;
		[FmField(Index = 1)]
		public byte ServerCommandCode;
		[FmField(Index = 2)]
		public UInt32 TransactionNumber;
		[FmField(Index = 3)]
		public UInt32 TransactionNumberOfThisType;
		[FmField(Index = 4)]
		public UInt32 ZReportNumber;
		[FmField(Index = 5)]
		protected byte transactionType;
		public FmTransactionType TransactionType { get { return (FmTransactionType)transactionType; } set { transactionType = (byte)value; } }
		[FmField(Index = 6, Length = 6)]
		public UInt64 Sum;
		[FmField(Index = 7, Length = 6)]
		public UInt64 VatSum;
		[FmField(Index = 8)]
		public DateTime? DateTime;
		[FmField(Index = 9)]
		public bool IsTrial;
		[FmField(Index = 10)]
		protected ushort reserved1;
		/// <summary>
		/// 128 bytes, the same size as Signature in the batch-registered request.
		/// </summary>
		[FmField(Index = 20, Length = 128)]
		public byte[] Signature;
	}

	// ------------ transaction response with receipt ------------ 

	[FmPacket]
	public class FmTransactionWithReceiptResponse : FmTransactionResponse {
		[FmField(Index = 11)]
		public bool IsReceiptPresent;
		/// <summary>
		/// 20 bytes is the size of a SHA-1 digest, while the matching request field ReceiptTextSha1
		/// declares no Length.
		/// </summary>
		[FmField(Index = 12, Length = 20)]
		public byte[] ReceiptSha1;
	}


	[FmPacket]
	public class FmGetBatchResponse : FmResponse {
		[FmField(Index = 0)]
		public UInt32 DeviceNumber;
		[FmField(Index = 1)]
		public byte ServerCommandCode;
		/// <summary>
		/// A nested packet rather than a primitive, reusing FmZReportData's Number and IsClosed
		/// layout.
		/// </summary>
		[FmField(Index = 2)]
		public FmZReportData Data;
		[FmField(Index = 3)]
		public DateTime? OpenDateTime;
		[FmField(Index = 4)]
		public DateTime? CloseDateTime;
		[FmField(Index = 5, PrefixSizeInNumber = 1)]
		public FmTotalsData[] Totals;
		[FmField(Index = 20, Length = 128)]
		public byte[] Signature;
	}

	[FmPacket]
	public class FmGetBatchExResponse : FmGetBatchResponse {
		/// <summary>
		/// Index 6 follows Totals at 5 and stays below Signature at 20, so the digest comes before
		/// the signature.
		/// </summary>
		[FmField(Index = 6, Length = 20)]
		public byte[] Digest;
	}

}

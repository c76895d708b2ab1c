/*
 * Records each step of a transaction's and a session's life cycle on their storage records. A
 * transaction first goes through UpdateBeforeRegisterInFm, which copies the module's counters and
 * marks it Registering. It then goes through UpdateAfterRegisteredInFm, or through
 * UpdateCheckRegistered, which sets Registered or NotRegistered from a given flag.
 * UpdateBeforeUpload and UpdateAfterUpload then wrap the server call. Sessions follow a similar
 * path through UpdateBeforeClose, UpdateAfterGetBatch and the session upload methods. The
 * Registered status set here is what EntitiesAdapter's upload builders require.
 */
using System.Data.SqlTypes;
using System.Linq;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage
{
	public static class EntitiesState
	{
		/// <summary>
		/// Copies the module's counters onto the transaction before registering. Slots 1 to 4 hold
		/// CashSale, NonCashSale, CashRefund and NonCashRefund. A type missing from the module
		/// reads as zeros, and SingleOrDefault throws if a type appears twice.
		/// </summary>
		public static void UpdateBeforeRegisterInFm(Transaction transaction, FmGetModuleInfoResponse moduleInfo, FmTransactionResponse lastTransaction)
		{
			var lastSession = moduleInfo.GetLastSession();
			transaction.SessionNumberBefore = (int)lastTransaction.ZReportNumber;
			// With no last session on record, the session counts as closed.
			transaction.SessionIsClosedBefore = lastSession == null || lastSession.IsClosed;
			transaction.TransactionNumberBefore = (int)moduleInfo.LastTransactionNumber;
			var totals1 = moduleInfo.Totals.SingleOrDefault(totals => totals.TransactionType == FmTransactionType.CashSale);
			transaction.Sum1Before = totals1 != null ? (long)totals1.Sum : 0;
			transaction.VatSum1Before = totals1 != null ? (long)totals1.VatSum : 0;
			transaction.TransactionsCount1Before = totals1 != null ? (int)totals1.TransactionsCount : 0;
			var totals2 = moduleInfo.Totals.SingleOrDefault(totals => totals.TransactionType == FmTransactionType.NonCashSale);
			transaction.Sum2Before = totals2 != null ? (long)totals2.Sum : 0;
			transaction.VatSum2Before = totals2 != null ? (long)totals2.VatSum : 0;
			transaction.TransactionsCount2Before = totals2 != null ? (int)totals2.TransactionsCount : 0;
			var totals3 = moduleInfo.Totals.SingleOrDefault(totals => totals.TransactionType == FmTransactionType.CashRefund);
			transaction.Sum3Before = totals3 != null ? (long)totals3.Sum : 0;
			transaction.VatSum3Before = totals3 != null ? (long)totals3.VatSum : 0;
			transaction.TransactionsCount3Before = totals3 != null ? (int)totals3.TransactionsCount : 0;
			var totals4 = moduleInfo.Totals.SingleOrDefault(totals => totals.TransactionType == FmTransactionType.NonCashRefund);
			transaction.Sum4Before = totals4 != null ? (long)totals4.Sum : 0;
			transaction.VatSum4Before = totals4 != null ? (long)totals4.VatSum : 0;
			transaction.TransactionsCount4Before = totals4 != null ? (int)totals4.TransactionsCount : 0;
			// The attempt counter grows on every call, retries included, and the status stays
			// Registering until another update here changes it.
			transaction.RegistrationInFmStatus = RegistrationInFmStatus.Registering;
			transaction.RegInFmAttempts++;
		}

		/// <summary>
		/// Stores the serialized APDU's header bytes and data on the transaction.
		/// </summary>
		public static void UpdateRegisterTransactionApdu(Transaction transaction, FmRegisterTransactionRequest request)
		{
			var apduCommand = FmSerializer.SerializeApdu(request);
			transaction.FmApduRequestCla = apduCommand.Cla;
			transaction.FmApduRequestIns = apduCommand.Ins;
			transaction.FmApduRequestP1 = apduCommand.P1;
			transaction.FmApduRequestP2 = apduCommand.P2;
			transaction.FmApduRequestData = apduCommand.Data;
		}

		/// <summary>
		/// The Registered status and the FmResponseData set here are what the adapter's upload
		/// builders check and send.
		/// </summary>
		public static void UpdateAfterRegisteredInFm(Transaction transaction, FmTransactionResponse response)
		{
			transaction.RegistrationInFmStatus = RegistrationInFmStatus.Registered;
			transaction.FmDeviceNumber = (int)response.DeviceNumber;
			transaction.FmSessionNumber = (int)response.ZReportNumber;
			transaction.FmTransactionNumber = (int)response.TransactionNumber;
			transaction.FmResponseData = response.FmData;
		}

		/// <summary>
		/// Counts an upload attempt on every call, and each new request overwrites the saved data.
		/// </summary>
		public static void UpdateBeforeUpload(Transaction transaction, ServerRequestPacket request)
		{
			transaction.ServerRequestData = request.Data;
			transaction.RegOnServerAttempts++;
		}

		public static void UpdateAfterUpload(Transaction transaction, ServerResponsePacket response)
		{
			transaction.IsRegisteredOnServer = true;
			transaction.ServerResponseData = response.Data;
		}

		/// <summary>
		/// A false flag returns the transaction to NotRegistered, which
		/// CreateUploadTransactionRequest rejects.
		/// </summary>
		public static void UpdateCheckRegistered(Transaction transaction, bool isRegistered)
		{
			transaction.RegistrationInFmStatus = isRegistered ? RegistrationInFmStatus.Registered : RegistrationInFmStatus.NotRegistered;
		}


		/// <summary>
		/// Marks the Z-report task as received and the closing as in progress; UpdateAfterGetBatch
		/// clears that flag again.
		/// </summary>
		public static void UpdateBeforeClose(Session session)
		{
			session.ZReportTaskReceived = true;
			session.ClosingInFmStatus = RegistrationInFmStatus.Registering;
		}


		/// <summary>
		/// Session slots use a different order from the transaction's Before fields: 1 CashSale, 2
		/// CashRefund, 3 NonCashSale, 4 NonCashRefund. Missing types give zeros.
		/// </summary>
		private static void UpdateTotals(Session session, FmTotalsData[] totals)
		{
			var totals1 = totals.SingleOrDefault(total => total.TransactionType == FmTransactionType.CashSale);
			session.Sum1 = totals1 != null ? (long)totals1.Sum : 0;
			session.VatSum1 = totals1 != null ? (long)totals1.VatSum : 0;
			session.TransactionsCount1 = totals1 != null ? (int)totals1.TransactionsCount : 0;
			var totals2 = totals.SingleOrDefault(total => total.TransactionType == FmTransactionType.CashRefund);
			session.Sum2 = totals2 != null ? (long)totals2.Sum : 0;
			session.VatSum2 = totals2 != null ? (long)totals2.VatSum : 0;
			session.TransactionsCount2 = totals2 != null ? (int)totals2.TransactionsCount : 0;
			var totals3 = totals.SingleOrDefault(total => total.TransactionType == FmTransactionType.NonCashSale);
			session.Sum3 = totals3 != null ? (long)totals3.Sum : 0;
			session.VatSum3 = totals3 != null ? (long)totals3.VatSum : 0;
			session.TransactionsCount3 = totals3 != null ? (int)totals3.TransactionsCount : 0;
			var totals4 = totals.SingleOrDefault(total => total.TransactionType == FmTransactionType.NonCashRefund);
			session.Sum4 = totals4 != null ? (long)totals4.Sum : 0;
			session.VatSum4 = totals4 != null ? (long)totals4.VatSum : 0;
			session.TransactionsCount4 = totals4 != null ? (int)totals4.TransactionsCount : 0;
		}

		/// <summary>
		/// Overwrites the session with the module's view. Closing counts as Registered exactly when
		/// the batch is closed, and missing open or close times fall back to the SqlDateTime
		/// minimum. The two FmData arrays stored here are what the single and batch-mode upload
		/// packets send.
		/// </summary>
		public static void UpdateAfterGetBatch(Session session, FmGetBatchResponse response, FmGetBatchExResponse responseEx)
		{
			session.Number = (int)response.Data.Number;
			session.DeviceNumber = (int)response.DeviceNumber;
			session.OpenDateTime = response.OpenDateTime ?? SqlDateTime.MinValue.Value;
			session.CloseDateTime = response.CloseDateTime ?? SqlDateTime.MinValue.Value;
			session.IsClosed = response.Data.IsClosed;
			session.ClosingInFmStatus = response.Data.IsClosed ? RegistrationInFmStatus.Registered : RegistrationInFmStatus.NotRegistered;
			session.ZReportTaskReceived = false;
			session.Signature = response.Signature;
			session.FmSessionData = response.FmData;
			UpdateTotals(session, response.Totals);
			session.Digest = responseEx.Digest;
			session.FmSessionDataInBatchMode = responseEx.FmData;
		}

		public static void UpdateBeforeUpload(Session session, ServerRequestPacket request)
		{
			session.ServerRequestData = request.Data;
			session.RegOnServerAttempts++;
		}

		/// <summary>
		/// The stored response is what CreateBatchRegisteredRequest passes back.
		/// </summary>
		public static void UpdateAfterUpload(Session session, ServerResponsePacket response)
		{
			session.IsRegisteredOnServer = true;
			session.ServerResponseData = response.Data;
		}

		/// <summary>
		/// Only sets the flag; the session's other fields are kept.
		/// </summary>
		public static void UpdateAfterRemoved(Session session)
		{
			session.IsRemovedFromFm = true;
		}

	}
}

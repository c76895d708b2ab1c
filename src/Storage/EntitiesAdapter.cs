/*
 * Turns a cheque task into one fiscal-module transaction per payment. It also builds module
 * requests and server upload packets from stored transactions and sessions. CreateTransactions
 * serializes the sales once through CreateFmChequeTaskData, so every transaction of a cheque
 * shares one receipt and its SHA-1. The upload builders accept only records whose FM status is
 * Registered, and they send the bytes the module returned, optionally followed by the receipt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.ApduCommon;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.FrameworkHelpers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage
{
	public static class EntitiesAdapter
	{
		/// <summary>
		/// Cash comes first, then cards in task order, and change is taken from cash alone. For
		/// example, sales of 90 paid with cash 50 and a card of 60 give change 20, a cash
		/// transaction of 30 and a card transaction of 60.
		/// </summary>
		public static Transaction[] CreateTransactions(ChequeTask task, FmDetailLevel detailLevel)
		{
			FmTransactionType cashTransactionType = task.IsRefund ? FmTransactionType.CashRefund : FmTransactionType.CashSale;
			FmTransactionType cardTransactionType = task.IsRefund ? FmTransactionType.NonCashRefund : FmTransactionType.NonCashSale;

			FmChequeTaskData fmChequeTaskData = CreateFmChequeTaskData(task);

			var cardPayments = (
				from cardPayment in (task.CardPayments ?? new List<ChequeCardPayment>())
				select new { sum = cardPayment.Sum, fmTransactionType = cardTransactionType, paymentName = cardPayment.Name }).ToArray();

			// A cash transaction is made when there are no card payments, even if cash is zero, or
			// when any cash was given.
			bool isCashChequeRequired = !cardPayments.Any() || (task.CashPayment > 0);

			decimal actualPaymentSum = task.CashPayment;
			if (task.CardPayments != null && task.CardPayments.Any()) {
				actualPaymentSum += task.CardPayments.Sum(cp => cp.Sum);
			}
			decimal saleSum = task.Sales.Sum(s => s.Sum.GetValueOrDefault());
			// Change never goes negative, so an underpaid cash sum stays as given.
			decimal change = Math.Max(0, actualPaymentSum - saleSum);
			decimal cashChequeSum = task.CashPayment - change;

			var payments =
				(!isCashChequeRequired ? cardPayments : new[] { new { sum = cashChequeSum, fmTransactionType = cashTransactionType, paymentName = PluginResources.Cash } }.Concat(cardPayments)).ToArray();

			decimal saleVatSum = task.Sales.Sum(sale => sale.Vat.GetValueOrDefault());
			// The VAT total is split over the payment sums by MoneyUtils.DistributeUniformly, and
			// each share is read by the same index as its payment.
			decimal[] paymentVats = MoneyUtils.DistributeUniformly(payments.Select(payment => payment.sum).ToArray(), saleVatSum, 0, 1.0M);

			byte[] reciept = FmSerializer.Serialize(fmChequeTaskData).ToArray();
			byte[] sha1 = reciept.CalcSha1();
			Transaction[] transactions = new Transaction[payments.Length];

			var now = DateTime.Now;
			for (int i = 0; i < payments.Length; i++) {

				// Sums and VAT are stored in hundredths, so 12.34 becomes 1234. Only index 0 is
				// marked as carrying the receipt, and that mark decides whether uploads append
				// ReceiptText.
				transactions[i] = new Transaction
				{
					OrderId = task.OrderId,
					IsPrepay = task.PrepaymentId != null,
					PaymentName = payments[i].paymentName,
					RegistrationInFmStatus = RegistrationInFmStatus.NotRegistered,
					IsRegisteredOnServer = false,

					FmTransactionType = payments[i].fmTransactionType,
					Sum = (long)MoneyUtils.MoneyRound(payments[i].sum * 100m),
					VatSum = (long)MoneyUtils.MoneyRound(paymentVats[i] * 100m),
					DateTime = now,

					IsReceiptPresent = (i == 0),
					FmDetailLevel = (byte)detailLevel,
					ReceiptText = reciept,
					ReceiptTextSha1 = sha1
				};
			}
			return transactions;
		}


		public static FmRegisterTransactionRequest CreateFmRegisterTransactionRequest(Transaction transaction)
		{
			var request = new FmRegisterTransactionRequest();
			FillFmRegistertTransactionRequest(request, transaction);
			return request;
		}

		/// <summary>
		/// Adds the receipt flag and the receipt's SHA-1 to the fields set by
		/// FillFmRegistertTransactionRequest.
		/// </summary>
		public static FmRegisterTransactionWithReceiptRequest CreateFmRegisterTransactionWithReceiptRequest(Transaction transaction)
		{
			var request = new FmRegisterTransactionWithReceiptRequest();
			FillFmRegistertTransactionRequest(request, transaction);
			request.IsReceiptPresent = transaction.IsReceiptPresent;
			request.ReceiptTextSha1 = transaction.ReceiptTextSha1;
			return request;

		}

		public static string GetQrCode(Transaction transaction)
		{
			return CommonUtils.DataToHex(transaction.FmResponseData, string.Empty);
		}


		//* Округление до 2-х цифр требуют в DalvobexTechnology, т.к. их модуль не принимает дробную часть цены
		private static void GetPriceWithDiscountAndAmount(ChequeSale sale, out decimal discountPrice, out decimal amount)
		{
			// The rounded pair is kept only if price times amount, rounded to 2 decimals, gives
			// back Sum.
			discountPrice = Math.Round(sale.Price ?? 0, 2, MidpointRounding.AwayFromZero);
			amount = Math.Round(sale.Amount ?? 0, 3, MidpointRounding.AwayFromZero);
			if (Math.Round(discountPrice * amount, 2, MidpointRounding.AwayFromZero) != sale.Sum) {
				// A sale with a null or zero amount has no implied price and falls back to amount 1.
				var realDiscountPrice = (sale.Amount ?? 0) == 0 ? 0 : Math.Round((sale.Sum ?? 0) / (sale.Amount ?? 0), 2, MidpointRounding.AwayFromZero);
				// Otherwise a discounted unit price is tried: price 10.00, amount 3 and Sum 27.00
				// give 9.00, and 9.00 × 3 = 27.00 is accepted.
				if (Math.Round(realDiscountPrice * amount, 2, MidpointRounding.AwayFromZero) == sale.Sum) {
					discountPrice = realDiscountPrice;
				} else {
					// When no 2-decimal price fits, as with Sum 10.00 over amount 3 (3.33 × 3 =
					// 9.99), the line becomes amount 1 at the full Sum.
					amount = 1;
					discountPrice = Math.Round(sale.Sum ?? 0, 2, MidpointRounding.AwayFromZero);
				}
			}
		}

		/// <summary>
		/// A new session starts with its closing unregistered in the FM and on the server. A
		/// missing open time falls back to the SqlDateTime minimum.
		/// </summary>
		public static Session CreateSession(FmGetBatchResponse response, FmDetailLevel detailLevel, bool isBatchMode)
		{
			return new Session {
				Number = (int)response.Data.Number,
				DeviceNumber = (int)response.DeviceNumber,
				OpenDateTime = response.OpenDateTime ?? SqlDateTime.MinValue.Value,
				FmDetailLevel = (byte)detailLevel,
				IsBatchMode = isBatchMode,
				IsClosed = response.Data.IsClosed,
				ClosingInFmStatus = RegistrationInFmStatus.NotRegistered,
				IsRegisteredOnServer = false,
				IsRemovedFromFm = false
			};
		}


		public static FmGetBatchRequest CreateGetBatchRequest(uint sessionNumber)
		{
			return new FmGetBatchRequest { Number = sessionNumber };
		}

		public static FmGetBatchExRequest CreateGetBatchExRequest(uint sessionNumber)
		{
			return new FmGetBatchExRequest { Number = sessionNumber };
		}


		public static FmCloseSessionRequest CreateCloseSessionRequest()
		{
			return new FmCloseSessionRequest { DateTime = DateTime.Now };
		}


		/// <summary>
		/// Sends back the data the server returned on upload, which UpdateAfterUpload stores.
		/// </summary>
		public static FmBatchRegisteredRequest CreateBatchRegisteredRequest(Session session)
		{
			return new FmBatchRegisteredRequest { Data = session.ServerResponseData };
		}


		private static void FillFmRegistertTransactionRequest(FmRegisterTransactionRequest request, Transaction transaction)
		{
			request.Sum = (ulong)transaction.Sum;
			request.VatSum = (ulong)transaction.VatSum;
			request.DateTime = transaction.DateTime;
			request.TransactionType = transaction.FmTransactionType;
		}

		/// <summary>
		/// Price goes to the module in hundredths.
		/// </summary>
		public static FmChequeSaleData CreateFmChequeSaleData(ChequeSale chequeSale)
		{
			decimal discountPrice, amount;
			GetPriceWithDiscountAndAmount(chequeSale, out discountPrice, out amount);
			return new FmChequeSaleData {
				Code = chequeSale.Code,
				Name = chequeSale.Name,
				Amount = amount,
				Price = (ulong)MoneyUtils.MoneyRound(discountPrice * 100m)
			};
		}

		/// <summary>
		/// This payload, with sales in the task's order, is what CreateTransactions serializes and
		/// hashes as the receipt.
		/// </summary>
		public static FmChequeTaskData CreateFmChequeTaskData(ChequeTask chequeTask)
		{
			return new FmChequeTaskData {
				ProtocolVersion = 1,
				Sales = chequeTask.Sales.Select(CreateFmChequeSaleData).ToArray()
			};
		}

		/// <summary>
		/// These are the leading bytes of FmResponseData taken per transaction in batch uploads: 60
		/// at Detailed level and 39 otherwise.
		/// </summary>
		private static readonly int TransactionToServerLength = 39;
		private static readonly int TransactionWithReceiptToServerLength = 60;

		public static ServerRequestPacket CreateUploadTransactionRequest(Transaction transaction)
		{
			// Records still NotRegistered or Registering are rejected.
			if (transaction.RegistrationInFmStatus != RegistrationInFmStatus.Registered)
				throw new InvalidOperationException("Operation is not registered in FM");
			// Receipt bytes follow the module data only for the receipt-carrying transaction at
			// Detailed level.
			var data = transaction.IsReceiptPresent && transaction.FmDetailLevel == (int)FmDetailLevel.Detailed ? transaction.FmResponseData.Concat(transaction.ReceiptText) : transaction.FmResponseData;
			var request = new ServerRequestPacket { Data = data };
			return request;
		}

		public static ServerRequestPacket CreateUploadSessionRequest(Session session)
		{
			if (session.ClosingInFmStatus != RegistrationInFmStatus.Registered)
				throw new InvalidOperationException("Session is not registered in FM");
			var request = new ServerRequestPacket { Data = session.FmSessionData };
			return request;
		}

		/// <summary>
		/// Any unregistered transaction fails the whole batch before bytes are gathered. The packet
		/// is the session's batch-mode data, then each transaction's truncated module data in array
		/// order, with receipt bytes placed right after the transaction that carries them at
		/// Detailed level.
		/// </summary>
		public static ServerRequestPacket CreateUploadSessionInBatchModeRequest(Session session, Transaction[] transactions)
		{
			if (session.ClosingInFmStatus != RegistrationInFmStatus.Registered)
				throw new InvalidOperationException("Session is not registered in FM");
			if (!session.FmSessionDataInBatchMode.Any())
				throw new InvalidOperationException("SessionEx data is empty!");
			if (transactions.Any(transaction => transaction.RegistrationInFmStatus != RegistrationInFmStatus.Registered))
				throw new InvalidOperationException("Transaction is not registered in FM");

			var fmTransactionsData = transactions.SelectMany(t => {
				var chunkLength = t.FmDetailLevel == (int)FmDetailLevel.Detailed ? TransactionWithReceiptToServerLength : TransactionToServerLength;
				return t.IsReceiptPresent && t.FmDetailLevel == (int)FmDetailLevel.Detailed
					? t.FmResponseData.Take(chunkLength).Concat(t.ReceiptText)
					: t.FmResponseData.Take(chunkLength);
			});
			var data = session.FmSessionDataInBatchMode.Concat(fmTransactionsData).ToArray();

			var request = new ServerRequestPacket { Data = data };
			return request;
		}

	}
}

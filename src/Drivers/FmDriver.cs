using System;
using System.Diagnostics;
using System.Linq;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.ApduCommon;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage;

#pragma warning disable 693

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers
{
	/// <summary>Драйвер фискального модуля.</summary>
	public sealed class FmDriver : IDisposable
	{
		private readonly object gate = new object();
		private FmGetModuleInfoResponse cachedModuleInfoResponse;
		private readonly Stopwatch moduleInfoStopwatch = new Stopwatch();
		/// <summary>
		/// Lifetime of the cached module info in milliseconds.
		/// </summary>
		private readonly long moduleInfoValidTimeInMs = 2000;
		private FmTransactionResponse cachedLastTransactionResponse;
		private readonly Stopwatch lastTransactionStopwatch = new Stopwatch();
		/// <summary>
		/// Lifetime of the cached last transaction in milliseconds.
		/// </summary>
		private readonly long lastTransactionValidTimeInMs = 2000;
		private readonly byte[] fiscalCardAppletId = new byte[] { 0xD2, 0x68, 0x00, 0x00, 0x02, 0x00 };
		private bool connected;
		private SmartReader reader;
		/// <summary>Имя считывателя смарт-карт.</summary>
		public string ReaderName { get; set; }
		/// <summary>Возвращает имена всех подключённых считывателей.</summary>
		/// <returns>Имена считывателей.</returns>
		public static string[] GetReaderNames()
		{
			return SmartReader.GetReaderNames();
		}

		/// <summary>Подключение к считывателю смарт-карт.</summary>
		public void Connect()
		{
			// Under the driver's lock, so two threads that find it not connected do not both
			// make a reader.
			lock (gate)
			{
				if (connected)
				{
					return;
				}
				// A new SmartReader is created here, and the connected flag is set only after a reader
				// and applet are selected, so a failed Connect leaves connected false and the next
				// call retries from scratch, releasing the reader that the failed call left.
				Disconnect();
				reader = new SmartReader();
				reader.EstablishResourceManagerContext();
				if (string.IsNullOrEmpty(ReaderName))
				{
					var names = GetReaderNames();
					if (!names.Any())
					{
						throw new DeviceException(Resources.PluginResources.ErrorDeviceNotConnected);
					}
					// мы можем подключаться к разным считывателям
					// при закрытии нашего плагина в течение нескольких секунд после закрытия от нашего плагина остается дескриптор
					// и при переходе на начальную страницу и в течение этих нескольких секунд никакой плагин с интерфейсом не запускается на кассе 
					// (и типа пользовательской панели и меню процессов с интерфейсом) из-за этого дескриптора
					// чтобы не ждать пока закроется дескриптор, то мы можем переключиться на другой считыватель
					foreach (var name in names)
					{
						try
						{
							CardConnect(name);
						}
						catch (DeviceException)
						{
							// Readers are tried in order and the first failure on a reader is
							// swallowed; only the failure on the last name reaches the caller.
							if (name == names.Last())
							{
								throw;
							}
							continue;
						}
						break;
					}
				}
				else
				{
					CardConnect(ReaderName);
				}
				connected = true;
			}
		}

		/// <summary>Отключение от считывателя смарт-карт.</summary>
		public void Disconnect()
		{
			// Safe to call repeatedly; a second call finds reader null and only clears the flag.
			if (reader != null)
			{
				reader.Dispose();
				reader = null;
			}
			connected = false;
		}

		/// <summary>Получение параметров модуля.</summary>
		/// <returns>Параметры модуля.</returns>
		public FmGetModuleInfoResponse GetModuleInfo()
		{
			Connect();
			PluginContext.Log.Info("FiscalModule.GetModuleInfo");
			var request = FmGetModuleInfoRequest.Instance;
			// A cached answer is used only while its stopwatch runs and less than 2000 ms have
			// passed; ResetCache stops the stopwatch, so a reset always forces a new read even if
			// the field is set again.
			var fromCache = cachedModuleInfoResponse != null &&
				moduleInfoStopwatch.IsRunning &&
				moduleInfoStopwatch.ElapsedMilliseconds < moduleInfoValidTimeInMs;
			var response = fromCache
				? cachedModuleInfoResponse
				: ProcessApduRequest<FmGetModuleInfoResponse>(request, false, true);
			PluginContext.Log.Info("FiscalModule." + (fromCache ? "Cached." : "") + "Response: " + CommonUtils.SerializeJson(response));
			if (!fromCache)
			{
				moduleInfoStopwatch.Restart();
				cachedModuleInfoResponse = response;
			}
			return response;
		}
		
		/// <summary>Получение параметров последнего проведённого платежа.</summary>
		/// <returns>Параметры платежа.</returns>
		public FmTransactionResponse GetLastTransaction()
		{
			Connect();
			PluginContext.Log.Info("FiscalModule.GetLastTransaction");
			var request = FmGetLastTransactionRequest.Instance;
			var fromCache = cachedLastTransactionResponse != null &&
				lastTransactionStopwatch.IsRunning &&
				lastTransactionStopwatch.ElapsedMilliseconds < lastTransactionValidTimeInMs;
			var response = fromCache
				? cachedLastTransactionResponse
				: ProcessApduRequest<FmTransactionResponse>(request, false, true);
			PluginContext.Log.Info("FiscalModule." + (fromCache ? "Cached." : "") + "Response: " + CommonUtils.SerializeJson(response));
			if (!fromCache)
			{
				lastTransactionStopwatch.Restart();
				cachedLastTransactionResponse = response;
			}
			return response;
		}

		/// <summary>Регистрация в ФМ платежа по карте.</summary>
		/// <param name="request">Параметры платежа.</param>
		/// <returns>Подписанные параметры платежа.</returns>
		public FmTransactionResponse RegisterTransaction(FmRegisterTransactionRequest request)
		{
			Connect();
			PluginContext.Log.Info("FiscalModule.RegisterTransaction request=" + CommonUtils.SerializeJson(request));
			var response = ProcessApduRequest<FmTransactionResponse>(request, true, false);
			PluginContext.Log.Info("FiscalModule.Response: " + CommonUtils.SerializeJson(response));
			return response;
		}
		
		/// <summary>Регистрация в ФМ платежа по карте.</summary>
		/// <param name="request">Параметры платежа.</param>
		/// <returns>Подписанные параметры платежа.</returns>
		public FmTransactionWithReceiptResponse RegisterTransactionWithReceipt(FmRegisterTransactionWithReceiptRequest request)
		{
			Connect();
			PluginContext.Log.Info("FiscalModule.RegisterTransactionWithReceipt request=" + CommonUtils.SerializeJson(request));
			var response = ProcessApduRequest<FmTransactionWithReceiptResponse>(request, true, false);
			PluginContext.Log.Info("FiscalModule.Response: " + CommonUtils.SerializeJson(response));
			return response;
		}

		/// <summary>
		/// The response of the close command is read as a receipt response and discarded; only the
		/// status check matters to callers.
		/// </summary>
		private void CloseBatch(FmCloseSessionRequest request)
		{
			PluginContext.Log.Info("FiscalModule.CloseBatch request=" + CommonUtils.SerializeJson(request));
			ProcessApduRequest<FmTransactionWithReceiptResponse>(request, true, false);
			PluginContext.Log.Info("FiscalModule.Response:<void>");
		}

		/// <summary>Выполняет закрытие текущего банковского дня.</summary>
		public void CloseBatch()
		{
			Connect();
			// The close request is built by the adapter with no input from the caller.
			var request = EntitiesAdapter.CreateCloseSessionRequest();
			CloseBatch(request);
		}
		/// <summary>Возвращает данные о расходах и доходах за смену.</summary>
		/// <param name="request">Данные для формирования запроса.</param>
		/// <returns>Данные о расходах и доходах за смену.</returns>
		public FmGetBatchResponse GetBatch(FmGetBatchRequest request)
		{
			Connect();
			PluginContext.Log.Info("FiscalModule.GetBatch request=" + CommonUtils.SerializeJson(request));
			var response = ProcessApduRequest<FmGetBatchResponse>(request, false, true);
			PluginContext.Log.Info("FiscalModule.Response: " + CommonUtils.SerializeJson(response));
			return response;
		}

		/// <summary>Возвращает данные о расходах и доходах за смену.</summary>
		/// <param name="request">Данные для формирования запроса.</param>
		/// <returns>Данные о расходах и доходах за смену.</returns>
		public FmGetBatchExResponse GetBatchEx(FmGetBatchExRequest request)
		{
			Connect();
			PluginContext.Log.Info("FiscalModule.GetBatchEx request=" + CommonUtils.SerializeJson(request));
			var response = ProcessApduRequest<FmGetBatchExResponse>(request, false, true);
			PluginContext.Log.Info("FiscalModule.Response: " + CommonUtils.SerializeJson(response));
			return response;
		}
		/// <summary>Подтверждение результата закрытия текущего банковского дня.</summary>
		/// <param name="request">Данные для формирования запроса.</param>
		public void BatchRegistered(FmBatchRegisteredRequest request)
		{
			Connect();
			PluginContext.Log.Info("FiscalModule.BatchRegistered request=" + CommonUtils.SerializeJson(request));
			ProcessApduRequest<FmBasePacket>(request, true, false);
			PluginContext.Log.Info("FiscalModule.Response:<void>");
		}
		/// <summary>
		/// Clears both cached reads and stops their stopwatches.
		/// </summary>
		private void ResetCache()
		{
			cachedModuleInfoResponse = null;
			moduleInfoStopwatch.Reset();
			cachedLastTransactionResponse = null;
			lastTransactionStopwatch.Reset();

		}

		private void SelectApplet(byte[] appletId)
		{
			PluginContext.Log.Info("Fm.SelectApplet id=" + CommonUtils.DataToHex(appletId, " "));
			// The select applet call passes true for resetCache, so every successful connect also
			// drops cached module info and last transaction.
			ProcessApduRequest<FmBasePacket>(0x00, 0xA4, 0x04, 0x00, appletId, true);
			PluginContext.Log.Info("Fm.SelectApplet - Ok");
		}

		private void ProcessApduRequest<TResponse>(byte cla, byte ins, byte p1, byte p2, byte[] data, bool resetCache)
			where TResponse : FmBasePacket
		{
			// The length byte is data.Length cast to byte, so data longer than 255 bytes would
			// wrap around; the applet id used here is 6 bytes.
			var apduCommand = new ApduCommand(cla, ins, p1, p2, data, (byte)data.Length);
			ProcessApduRequest<TResponse>(apduCommand, resetCache);
		}

		private TResponse ProcessApduRequest<TResponse>(FmBasePacket request, bool resetCache, bool allowRetry)
			where TResponse : FmBasePacket
		{
			lock (gate)
			{
				// Requests that change card state (register, close, confirm) get one attempt,
				// since repeating one after a failure could run it twice; reads are retried once
				// after a full reconnect.
				var maxAttemptsCount = allowRetry ? 2 : 1;
				var attemptNumber = 0;

				while (true)
				{
					attemptNumber++;

					PluginContext.Log.Info("FM request: " + CommonUtils.SerializeJson(request));
					var apdu = FmSerializer.SerializeApdu(request);

					try
					{
						var response = ProcessApduRequest<TResponse>(apdu, resetCache);
						PluginContext.Log.Info("FM response: " + CommonUtils.SerializeJson(response));
						return response;
					}
					catch (DeviceException ex)
					{
						if (attemptNumber >= maxAttemptsCount)
						{
							throw;
						}

						PluginContext.Log.Info("ProcessApduRequest failed with error: " + ex.Message);
						// Disconnect clears connected, so the following Connect really reopens the
						// reader and reselects the applet instead of returning early.
						Disconnect();
						PluginContext.Log.Info("Reconnecting..");
						Connect();
						PluginContext.Log.Info("Reconnected");
					}
				}
			}
		}

		private TResponse ProcessApduRequest<TResponse>(ApduCommand apduCommand, bool resetCache)
				where TResponse : FmBasePacket
		{
			// The lock is taken again inside the outer overload; Monitor locks are reentrant, so
			// the nested take on the same thread does not block.
			lock (gate)
			{
				PluginContext.Log.Info(
					$"Apdu request: class={(InstructionClass)apduCommand.Cla}, " +
					$"instruction={(ApduInstruction)apduCommand.Ins}, " +
					$"p1={apduCommand.P1}, p2={apduCommand.P2}, " +
					$"data=" + CommonUtils.DataToHex(apduCommand.Data, " ")
				);
				ApduResponse response;
				try
				{
					// The cache is dropped in finally, so a state-changing command clears cached
					// reads even when Transmit throws and the card may already have applied it.
					response = reader.Transmit(apduCommand);
				}
				finally
				{
					if (resetCache)
					{
						 ResetCache();
					}
				}
				PluginContext.Log.Info(
					$"Apdu response: status={response.Status:X}. data=" + (response.Data != null ? CommonUtils.DataToHex(response.Data, " ") : "[ ]"));
				
				Check(response);
			
				return FmSerializer.Deserialize<TResponse>(response.Data);
			}
		}

		#region IDisposable Members

		/// <summary>Освобождает ресурсы.</summary>
		public void Dispose()
		{
			Disconnect();
		}

		#endregion
		
		private void CardConnect(string readerName)
		{
			// Connects to the card with either T0 or T1 protocol, then selects the fiscal applet;
			// if selection fails the card connection is released before rethrowing so the reader
			// can be tried again or by another reader.
			reader.CardConnect(readerName, WinApi.Protocol.T0OrT1);
			try
			{
				SelectApplet(fiscalCardAppletId);
			}
			catch (DeviceException)
			{
				reader.CardDisconnect();
				throw;
			}
		}
				
		private static void Check(ApduResponse response)
		{
			// Any status word other than 0x9000 is turned into an exception, so the response data
			// is deserialized only for successful commands.
			if (response.Status != 0x9000)
			{
				throw Exceptions.ApduOperationException((FmInstructionErrorCode)response.Status);
			}
		}
	}
}

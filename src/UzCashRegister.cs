/*
 * Connects the host's cash-register interface to a fiscal module driver and a server client, and
 * keeps a local transaction store between them. A cheque becomes Transaction rows in storage. Five
 * recurring workers then move those rows on: they register transactions in the module, upload
 * them, close the module session, upload the session, and remove it from the module. Each worker
 * wakes the next one when it finishes. fmDriverLock serializes module access for callers and for
 * the module workers. connectLock guards the server connection, which is dropped after ten idle
 * seconds. Start must succeed before the guarded operations will run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage;
using Transaction = Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage.Transaction;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex
{
  /// <summary>
  /// Fiscal module plugin CashRegister implementation
  /// </summary>
  public sealed class UzCashRegister : MarshalByRefObject, ICashRegister
  {
    /// <summary>
    /// Constructor. Plugin must constructor accepting parameters: Guid - id of device,
    /// CashRegisterSettings - settings
    /// </summary>
    public UzCashRegister(Guid deviceId, CashRegisterSettings settings)
    {
      // Most public operations call CheckState(State.Started), so a new instance rejects work
      // until Start succeeds.
      SetState(State.Stopped);

      if(settings is null)
        throw new ArgumentNullException("settings");
      DeviceId = deviceId;
      // Port, ServerAddress and BatchMode are read later through this wrapper, which Setup
      // replaces.
      Settings = new UzbekistanSettings(settings);
      // Storage sits in the host's data directory, so transactions and sessions survive a restart.
      // The Registering recovery checks below depend on that.
      var storageDirPath = PluginContext.Integration.GetDataStorageDirectoryPath();
      storage = new TransactionStorage(storageDirPath);
    }

    /// <summary>
    /// Device ID
    /// </summary>
    public Guid DeviceId { get; }
    /// <summary>
    /// Device Name
    /// </summary>
    public string DeviceName => PluginResources.UzFiscalModuleDalvobexName;

    /// <summary>
    /// Bound for waits on the close-session worker, in CloseSession and WaitNoMoreData.
    /// </summary>
    private readonly TimeSpan zReportTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Bound for waits on the registration worker. Together with zReportTimeout, WaitNoMoreData can
    /// block for up to 55 seconds.
    /// </summary>
    private readonly TimeSpan registerTransactionTimeout = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Names here must match the strings DirectIo compares against; GetQueryInfo advertises this
    /// list.
    /// </summary>
    private readonly List<SupportedCommand> supportedCommands = new List<SupportedCommand>
    {
      new SupportedCommand("GetInfo", PluginResources.GetInfoDescription),
      new SupportedCommand("CloseSessionInFm", PluginResources.CloseSessionInFmDescription),
    };

    /// <summary>
    /// Held around every direct module call, and handed to the register, close and remove workers,
    /// so module commands never interleave.
    /// </summary>
    private readonly object fmDriverLock = new object();
    /// <summary>
    /// Handed to the two upload workers, so server uploads run one at a time, apart from module
    /// traffic.
    /// </summary>
    private readonly object ofmDriverLock = new object();

    /// <summary>
    /// Created in Start and disposed in Stop; they are null until the first Start.
    /// </summary>
    RecurringAction<Transaction, FmTransactionResponse> recurringRegisterTransaction;
    RecurringAction<Transaction, ServerResponsePacket> recurringUploadTransaction;
    RecurringAction<Session, FmGetBatchResponse> recurringCloseSession;
    RecurringAction<Session, ServerResponsePacket> recurringUploadSession;
    RecurringAction<Session, Unit> recurringRemoveSession;
    private readonly TransactionStorage storage;
    StackDisposable disposables;

    /// <summary>
    /// Filled by ReadSettings. The detail level goes into new transactions and into sessions with
    /// no stored transaction; the device number picks which sessions upload per transaction.
    /// </summary>
    private FmDetailLevel cachedDetailLevel;
    private int cachedDeviceNumber;
    private bool cachedIsBatchMode;

    private FmDriver fmDriver;
    private OfmClientDriver ofmDriver;
    /// <summary>
    /// Idle time after an upload before the server connection is closed.
    /// </summary>
    private readonly TimeSpan disconnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Guards ofmDriver connect, send and disconnect, and replacement of disconnectCts.
    /// </summary>
    readonly object connectLock = new object();
    CancellationTokenSource disconnectCts;
    /// <summary>
    /// Builds receipt markup for one registered transaction and sends it to the host's receipt
    /// printer. With no printer configured it logs a warning and returns without printing.
    /// </summary>
    private void PrintCheque(ChequeTask chequeTask, Transaction transaction, IOrder order)
    {
      PluginContext.Log.Info($"PrintCheque transaction.Id={transaction.Id}");

      var printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);
      if (printer is null)
      {
        PluginContext.Log.Warn("No receipt printer configured.");
        return;
      }

      var elements = GetXElements(chequeTask, transaction, order);
      // The generated elements become the children of a single doc root.
      var doc = new Brarovo.Front.Api.Data.Print.Document {Markup = new XElement("doc", elements)};

      PluginContext.Operations.Print(printer, doc);
      PluginContext.Log.Info("PrintCheque completed.");
    }

    /// <summary>
    /// Yields markup in the order it appears on paper: title, order header, items table,
    /// discount/increase table, optional VAT lines, total, partial-payment note, prepayment, this
    /// transaction's payment line and QR code. The receipt covers one transaction, so a split
    /// payment prints one receipt per registered transaction.
    /// </summary>
    private static IEnumerable<XElement> GetXElements(ChequeTask chequeTask, Transaction transaction, IOrder order)
    {
      // Refund cheques get the storno title; everything else is titled as a payment receipt.
      yield return new XElement("center",
        chequeTask.IsRefund ? PluginResources.StornoCheque : PluginResources.OrderPaymentReceipt);

      yield return new XElement("pair",
        new XAttribute("left", PluginResources.BillHeaderOrderOpenPattern),
        new XAttribute("right", order.OpenTime.ToString("dd.MM.yyyy HH:mm")));
      yield return new XElement("pair",
        new XAttribute("left", string.Format(PluginResources.BillHeaderCashierPattern, chequeTask.CashierName)),
        new XAttribute("right", string.Format(PluginResources.BillHeaderOrderNumberPattern, chequeTask.OrderNumber)));

      yield return new XElement("left", string.Format(PluginResources.BillHeaderWaiterPattern, order.Waiter.Name));
      yield return new XElement("left", string.Format(PluginResources.BillHeaderTablePattern, chequeTask.TableNumber));
      yield return new XElement("left", string.Format(PluginResources.GuestsPattern, order.Guests.Count));

      // Skips the items table entirely when there are no sales.
      if(chequeTask.Sales != null && chequeTask.Sales.Any())
      {
        foreach (var element in GetSales(chequeTask)) {
          yield return element;
        }
      }

      // GetDiscountIncrease always yields a table, even one with no cells.
      foreach (var element in GetDiscountIncrease(chequeTask))
      {
        yield return element;
      }

      if (chequeTask.PrintVat)
      {
        foreach (var element in GetVats(chequeTask))
        {
          yield return element;
        }
      }

      if (chequeTask.Sales != null && chequeTask.Sales.Any())
      {
        // Total of the item sums, rounded half away from zero; for example, 12.345 prints as
        // 12.35.
        yield return new XElement("pair",
          new XAttribute("left", PluginResources.BillFooterTotal),
          new XAttribute("right",
            Math.Round(chequeTask.Sales.Sum(i => i.Sum) ?? 0m, 2, MidpointRounding.AwayFromZero).ToString("F2",
              CultureInfo.CurrentCulture)));
      }

      // Counts payment methods: each card payment plus cash when it exceeds 0.1. One card and 50
      // cash give 2, so the partial-payment line prints. Cash of 0.05 is not counted.
      var i = chequeTask.CardPayments.Count;
      if (chequeTask.CashPayment > 0.1m)
      {
        i++;
      }

      if (i > 1)
      {
        yield return new XElement("left", string.Format(PluginResources.PartialPayment, order.Guests.Count));
      }

      // A prepayment line appears only above the 0.1 threshold.
      if (chequeTask.PrepaymentSum > 0.1m)
      {
        yield return new XElement("pair",
          new XAttribute("left", PluginResources.Prepayment),
          new XAttribute("right", chequeTask.PrepaymentSum.ToString("F2", CultureInfo.CurrentCulture)));
      }

      // Transaction sums are stored in hundredths; 12345 prints as 123.45.
      yield return new XElement("pair",
        new XAttribute("left", transaction.PaymentName),
        new XAttribute("right", Math.Round(transaction.Sum / 100m, 2, MidpointRounding.AwayFromZero).ToString("F2", CultureInfo.CurrentCulture)));

      yield return new XElement("qrcode",
        EntitiesAdapter.GetQrCode(transaction));
    }

    /// <summary>
    /// Builds a three-column table of name, quantity and sum. Each sale adds three ct cells, which
    /// fill one row because the table declares three columns. Linecell elements draw separators
    /// around the header and body.
    /// </summary>
    private static IEnumerable<XElement> GetSales(ChequeTask chequeTask)
    {
      var table = new List<XElement>();
      foreach(var sale in chequeTask.Sales)
      {
        table.AddRange(new []
        {
          new XElement("ct", sale.Name),
          new XElement("ct", sale.Amount == 1 ? string.Empty : Math.Round(sale.Amount ?? 0.0m, 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.CurrentCulture)),
          new XElement("ct", sale.Sum == 0 ? string.Empty : Math.Round(sale.Sum.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero).ToString("F2", CultureInfo.CurrentCulture))
        });
      }

      yield return new XElement("table",
        new XElement("columns",
          new XElement("column"),
          new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", "")),
          new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", ""))),
        new XElement("cells",
          new XElement("linecell"),
          new XElement("ct", PluginResources.NameColumnHeader),
          new XElement("ct", PluginResources.AmountShort),
          new XElement("ct", PluginResources.ResultSum),
          new XElement("linecell"),
          table,
          new XElement("linecell")));
    }

    /// <summary>
    /// Adds order-level and item-level amounts. A 10 order discount plus 5 in item discounts prints
    /// as -15.00. Each line appears only when its total is non-zero.
    /// </summary>
    private static IEnumerable<XElement> GetDiscountIncrease(ChequeTask chequeTask)
    {
      var increase = chequeTask.IncreaseSum + chequeTask.Sales.Sum(i => i.IncreaseSum);
      var discount = chequeTask.DiscountSum + chequeTask.Sales.Sum(i => i.DiscountSum);

      var table = new List<XElement>();
      if(discount != 0.0m)
      {
        table.AddRange(new []
        {
          new XElement("ct", PluginResources.Discount),
          new XElement("ct", Math.Round(-(discount.GetValueOrDefault()), 2, MidpointRounding.AwayFromZero).ToString("F2", CultureInfo.CurrentCulture))
        });
      }

      if (increase != 0.0m)
      {
        table.AddRange(new []
        {
          new XElement("ct", PluginResources.Increase),
          new XElement("ct", Math.Round(increase.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero).ToString("F2", CultureInfo.CurrentCulture))
        });
      }

      yield return new XElement("table",
        new XElement("columns",
          new XElement("column"),
          new XElement("column", new XAttribute("align", "right"), new XAttribute("autowidth", ""))),
        new XElement("cells",
          table));
    }

    /// <summary>
    /// Groups sales by VAT rate and ignores rates that are zero or less. The tax inside a gross sum
    /// S at rate r percent is S - S/(1 + r/100). For example, 112 at 12% gives 112 - 100 = 12. Each
    /// rate group is rounded separately before summing.
    /// </summary>
    private static IEnumerable<XElement> GetVats(ChequeTask chequeTask)
    {
      var vatSums = chequeTask.Sales
        .GroupBy(sale => sale.Vat)
        .Where(group => group.Key > 0)
        .Select(group => Tuple.Create(
          group.Key,
          Math.Round(group.Sum(sale => sale.Sum.GetValueOrDefault() - sale.Sum.GetValueOrDefault() / (1m + (group.Key.GetValueOrDefault() / 100))), 2, MidpointRounding.AwayFromZero)))
        .ToList();

      var vatSum = vatSums.Sum(tuple => tuple.Item2);

      // Nothing is printed when no positive-rate VAT exists.
      if (vatSum == 0.0m)
      {
        yield break;
      }
      
      // The net line is the gross item total minus the summed VAT; with 112 gross and 12 VAT it
      // prints 100.00.
      yield return new XElement("pair",
        new XAttribute("left", PluginResources.ResultSumWithoutNds),
        new XAttribute("right",
          (Math.Round(
                  (chequeTask.Sales.Sum(i => i.Sum) ?? 0.0m) - vatSum,
                  2,
                  MidpointRounding.AwayFromZero))
          .ToString("F2", CultureInfo.CurrentCulture))
      );

      yield return new XElement("pair",
        new XAttribute("left", PluginResources.VatSum),
        new XAttribute("right", vatSum.ToString("F2", CultureInfo.CurrentCulture)));
    }

    /// <summary>
    /// Produces the GetInfo text report. It holds fmDriverLock for the whole run and queries module
    /// info plus every session's batch, so workers wait until it finishes. Each module session is
    /// matched with its storage record to show upload status and attempt counts.
    /// </summary>
    private DirectIoResult GetInfoDirectIo()
    {
      var resultLines = new Document(new List<string>());
      var result = new DirectIoResult(resultLines, "");

      lock(fmDriverLock)
      {
        var deviceInfo = fmDriver.GetModuleInfo();

        // The module is reported as having no open session when it lists none or its last one is
        // closed.
        var isSessionClosed = !deviceInfo.Sessions.Any() || deviceInfo.Sessions.Last().IsClosed;

        resultLines.Lines.Add(string.Format(PluginResources.GetInfoSerialNumberFormat, deviceInfo.SerialNumber));
        resultLines.Lines.Add(string.Format(PluginResources.GetInfoDeviceNumberFormat, deviceInfo.DeviceNumber));
        resultLines.Lines.Add(string.Format(PluginResources.GetInfoFirmwareVersionFormat,
          deviceInfo.MajorVersion, deviceInfo.MinorVersion));
        resultLines.Lines.Add(string.Format(PluginResources.GetInfoDetailLevelFormat, DetailModeToString(deviceInfo.DetailLevel)));
        resultLines.Lines.Add(string.Format(PluginResources.GetInfoSessionsCountFormat, deviceInfo.Sessions.Length));
        resultLines.Lines.Add(string.Format(PluginResources.GetInfoSessionStatusFormat,
          isSessionClosed ? PluginResources.SessionNotOpened : PluginResources.SessionOpened));
        resultLines.Lines.Add(PluginResources.GetInfoLineDelimiter);

        foreach(var session in deviceInfo.Sessions)
        {
          var sessionInfo = fmDriver.GetBatch(EntitiesAdapter.CreateGetBatchExRequest(session.Number));
          resultLines.Lines.Add(string.Format(PluginResources.GetInfoSessionNumberFormat,
            sessionInfo.Data.Number));
          resultLines.Lines.Add(string.Format(PluginResources.GetInfoSessionStatusFormat,
            sessionInfo.Data.IsClosed ? PluginResources.SessionClosed : PluginResources.SessionOpened));
          resultLines.Lines.Add(string.Format(PluginResources.GetInfoSessionOpenDateTimeFormat,
            sessionInfo.OpenDateTime));
          if(sessionInfo.CloseDateTime != null)
          {
            resultLines.Lines.Add(string.Format(PluginResources.GetInfoSessionCloseDateTimeFormat,
              sessionInfo.CloseDateTime));
          }

          // Storage keys sessions by device number plus session number, so records from another
          // module number never match.
          var sessionInfoFromStorage = storage.GetSession((int) deviceInfo.DeviceNumber, (int) sessionInfo.Data.Number);
          if(sessionInfoFromStorage == null)
          {
            resultLines.Lines.Add(PluginResources.GetInfoSessionNotFoundInStorage);
          }
          else
          {
            resultLines.Lines.Add(string.Format(PluginResources.GetInfoSessionUploadStatusFormat,
              sessionInfoFromStorage.IsRegisteredOnServer
                ? PluginResources.StatusYes
                : PluginResources.StatusNo));
            // Attempt counters print only once at least one module attempt was recorded.
            if(sessionInfoFromStorage.RegInFmAttempts > 0)
            {
              resultLines.Lines.Add(string.Format(PluginResources.GetInfoRegInFmAttemptsFormat,
                sessionInfoFromStorage.RegInFmAttempts));
              resultLines.Lines.Add(string.Format(PluginResources.GetInfoRegOnServerAttemptsFormat,
                sessionInfoFromStorage.RegOnServerAttempts));
            }
          }

          resultLines.Lines.Add(PluginResources.GetInfoLineDelimiter);
        }
      }

      return result;
    }

    /// <summary>
    /// Runs the same close as the Z report and returns an empty document; failures surface as
    /// exceptions.
    /// </summary>
    private DirectIoResult CloseSessionDirectIo()
    {
      var resultLines = new Document(new List<string>());
      var result = new DirectIoResult(resultLines, "");

      CloseSession();

      return result;
    }

    /// <summary>
    /// Closes the module's open session through the close worker. It first waits for both module
    /// workers to go idle. Next it makes sure storage holds every module session, then records the
    /// pre-close state, then waits up to 30 seconds for the worker to handle that session.
    /// </summary>
    private void CloseSession()
    {
      WaitNoMoreData();

      FmGetModuleInfoResponse deviceInfo;
      lock(fmDriverLock)
      {
        CheckInsertSessions();
        deviceInfo = fmDriver.GetModuleInfo();
      }

      // SingleOrDefault throws if the module lists more than one unclosed session; none open
      // becomes a DeviceException.
      var session = deviceInfo.Sessions.SingleOrDefault(item => !item.IsClosed);
      if(session == null)
        throw new DeviceException(PluginResources.FmError_SessionNotOpened);
      var storageSession = storage.GetSession((int) deviceInfo.DeviceNumber, (int) session.Number);
      if(storageSession is null)
        throw new InvalidOperationException("session not found");
      // Storage is updated before waiting so the close worker's selection can find this session in
      // its pre-close state.
      storage.Update(storageSession, EntitiesState.UpdateBeforeClose);
      if(!recurringCloseSession.Wait(storageSession, zReportTimeout))
        throw new DeviceException(PluginResources.ErrorZReportTimeout);
    }

    /// <summary>
    /// Returns a fixed display label for each of the three detail levels; any other value throws.
    /// </summary>
    private string DetailModeToString(FmDetailLevel value)
    {
      switch(value)
      {
        case FmDetailLevel.Simple:
          return "Упрощенный";
        case FmDetailLevel.Normal:
          return "Обычный";
        case FmDetailLevel.Detailed:
          return "Детализированный";
        default:
          throw new ArgumentOutOfRangeException(nameof(value));
      }
    }

    /// <summary>
    /// Picks the next session that storage marks for removal from the module. Null means this round
    /// has nothing to do.
    /// </summary>
    private Session RemoveSession_Select()
    {
      var session = storage.GetFirstSessionToRemove();

      if(session != null)
        PluginContext.Log.Info($"RemoveSession.Select - session.Id={session.Id}");
      else
        PluginContext.Log.Info("RemoveSession.Select - no sessions to close");

      return session;
    }

    /// <summary>
    /// Asks the module to drop a session the server has accepted. An error from that call is only
    /// logged: success is judged afterwards by whether the module still lists the session number.
    /// The storage record is updated, backed up and removed only once the session is gone.
    /// </summary>
    private Unit RemoveSession_Process(Session session)
    {
      try
      {
        fmDriver.BatchRegistered(EntitiesAdapter.CreateBatchRegisteredRequest(session));
      }
      catch(DeviceException ex)
      {
        PluginContext.Log.Error("RemoveSession.Process - Fiscal Module returned error: " + ex.Message);
      }

      var isExists = fmDriver.GetModuleInfo().Sessions.Any(item => item.Number == session.Number);
      // Throwing here fails the step before storage changes, so the record stays selectable.
      if(isExists)
        throw Drivers.Exceptions.WinSCardException(PluginResources.FmError_SessionNotRemoved);

      // Refreshes the cached detail level and device number, since removing a session can change
      // the module state.
      ReadSettings();
      PluginContext.Log.Error(
        $"RemoveSession.Process - session.Id={session.Id} number={session.Number} not found in Fiscal Module");
      PluginContext.Log.Info($"RemoveSession.Process - removed session.Id={session.Id}");

      storage.Update(session, EntitiesState.UpdateAfterRemoved);
      storage.BackupAndRemoveSession(session);
      PluginContext.Log.Info($"RemoveSession.Process - database backup");

      return Unit.Default;
    }

    /// <summary>
    /// Chooses the next session to close. When the session's first transaction uses a detail level
    /// other than Simple, closing waits while any transaction anywhere still needs registration. In
    /// that case it wakes the register worker and returns null. Simple sessions, or sessions with
    /// no transactions, close without waiting.
    /// </summary>
    private Session CloseSession_Select()
    {
      var session = storage.GetFirstSessionToClose();
      if(session == null)
      {
        PluginContext.Log.Info($"CloseSession.Select - no sessions to close");
        return null;
      }

      var firstTransactionInSession = storage.GetFirstTransactionInSession(session.DeviceNumber, session.Number);
      if(firstTransactionInSession != null && firstTransactionInSession.FmDetailLevel != (byte) FmDetailLevel.Simple)
      {
        var transaction = storage.GetFirstTransactionToRegister();
        if(transaction != null)
        {
          recurringRegisterTransaction.WakeUp();
          PluginContext.Log.Info($"CloseSession.Select - session.Id={session.Id} is not closed " +
                                 $"but transaction is not registered id={transaction.Id}");
          return null;
        }
      }

      PluginContext.Log.Info($"CloseSession.Select - session.Id={session.Id}");
      return session;
    }

    /// <summary>
    /// Closes the module batch and stores its results. If an earlier attempt was interrupted while
    /// Registering, the module is checked first so an already-closed session is not closed again.
    /// The batch and extended batch are then read by session number, saved, and the session upload
    /// worker is woken.
    /// </summary>
    private FmGetBatchResponse CloseSession_Process(Session session)
    {
      var isPossiblyClosed = false;
      if(session.ClosingInFmStatus == RegistrationInFmStatus.Registering)
      {
        isPossiblyClosed = CheckIfClosed(session);
      }

      if(!isPossiblyClosed)
      {
        storage.Update(session, EntitiesState.UpdateBeforeClose);
        fmDriver.CloseBatch();
      }

      var result = fmDriver.GetBatch(EntitiesAdapter.CreateGetBatchRequest((uint) session.Number));
      var resultEx = fmDriver.GetBatchEx(EntitiesAdapter.CreateGetBatchExRequest((uint) session.Number));
      storage.Update(session, item => EntitiesState.UpdateAfterGetBatch(item, result, resultEx));

      recurringUploadSession.WakeUp();

      PluginContext.Log.Info($"CloseSession.Process - closed session.Id={session.Id}");

      return result;
    }

    /// <summary>
    /// Decides whether an interrupted close already took effect. That holds when the module has no
    /// sessions, when its last session is this one and closed, or when a later number exists.
    /// Stored 7 with module last 8 gives true; module last 7 still open gives false, so the close
    /// is retried.
    /// </summary>
    private bool CheckIfClosed(Session session)
    {
      PluginContext.Log.Info($"CloseSession.CheckDuplicate session.Id={session.Id}");

      var deviceInfo = fmDriver.GetModuleInfo();
      var actualLastSession = deviceInfo.GetLastSession();

      var isPossiblyClosed = actualLastSession == null
                              || actualLastSession.Number == session.Number && actualLastSession.IsClosed
                              || actualLastSession.Number > session.Number;

      PluginContext.Log.Info($"CloseSession.CheckDuplicate completed with result: isRegistered={isPossiblyClosed}");

      return isPossiblyClosed;
    }

    /// <summary>
    /// Adds a storage record for a module session that storage lacks; an existing record returns
    /// early, so repeated calls are harmless. The detail level comes from the session's first
    /// stored transaction, or else the cached module level; batch mode comes from settings.
    /// </summary>
    private void CheckInsertSession(int deviceNumber, int sessionNumber)
    {
      var session = storage.GetSession(deviceNumber, sessionNumber);
      if (session != null)
      {
        return;
      }

      session = new Session();
      var transaction = storage.GetFirstTransactionInSession(deviceNumber, sessionNumber);
      session.FmDetailLevel = transaction?.FmDetailLevel ?? (byte) cachedDetailLevel;
      session.IsBatchMode = cachedIsBatchMode;

      var result = fmDriver.GetBatch(EntitiesAdapter.CreateGetBatchRequest((uint) sessionNumber));
      var resultEx = fmDriver.GetBatchEx(EntitiesAdapter.CreateGetBatchExRequest((uint) sessionNumber));

      EntitiesState.UpdateAfterGetBatch(session, result, resultEx);
      storage.Insert(session);
      PluginContext.Log.InfoFormat($"Add session: id={session.Id}, isClosed={session.IsClosed}");
    }

    /// <summary>
    /// Syncs storage with every session the module lists. The lock is re-entrant for the same
    /// thread, so callers that already hold fmDriverLock can call it.
    /// </summary>
    private void CheckInsertSessions()
    {
      lock(fmDriverLock)
      {
        var deviceInfo = fmDriver.GetModuleInfo();

        foreach(var session in deviceInfo.Sessions)
        {
          CheckInsertSession((int)deviceInfo.DeviceNumber, (int)session.Number);
        }
      }
    }

    /// <summary>
    /// Gives way to a session close that is in progress. While the first session to close is
    /// Registering, it wakes the close worker and registers nothing. Otherwise it returns the first
    /// stored transaction awaiting registration, or null.
    /// </summary>
    private Transaction RegisterTransaction_Select()
    {
      var session = storage.GetFirstSessionToClose();
      if(session != null && session.ClosingInFmStatus == RegistrationInFmStatus.Registering)
      {
        recurringCloseSession.WakeUp();
        PluginContext.Log.Info($"RegisterTransaction.Select - closing session.Id={session.Id}");
        return null;
      }

      var transaction = storage.GetFirstTransactionToRegister();
      if(transaction != null)
        PluginContext.Log.Info($"RegisterTransaction.Select - transaction.Id={transaction.Id}, orderId={transaction.OrderId}");
      else
        PluginContext.Log.Info($"RegisterTransaction.Select - no transactions to register");

      return transaction;
    }

    /// <summary>
    /// Registers one transaction in the module, with recovery for interrupted attempts. Registering
    /// status means an earlier attempt may have reached the module, so CheckIfRegistered asks the
    /// module. Registered status skips straight to the bookkeeping. Any other status sends a new
    /// registration.
    /// </summary>
    private FmTransactionResponse RegisterTransaction_Process(Transaction transaction)
    {
      var isRegistered = transaction.RegistrationInFmStatus == RegistrationInFmStatus.Registering
        ? CheckIfRegistered(transaction)
        : transaction.RegistrationInFmStatus == RegistrationInFmStatus.Registered;

      FmTransactionResponse response;
      try
      {
        // Read before the branch; when the transaction is already in the module, this
        // last-transaction record serves as the response.
        var fmTransactionInfo = fmDriver.GetLastTransaction();
        if(isRegistered)
        {
          response = fmTransactionInfo;
        }
        else
        {
          var deviceInfo = fmDriver.GetModuleInfo();
          // The pre-registration update stores the module's state before the command. A retry can
          // then compare against TransactionNumberBefore and SessionNumberBefore.
          transaction = storage.Update(transaction,
            item => EntitiesState.UpdateBeforeRegisterInFm(item, deviceInfo, fmTransactionInfo));
          // Normal detail sends the plain registration; every other level sends the variant that
          // carries receipt content. The request is stored before it is sent.
          if(transaction.FmDetailLevel == (byte) FmDetailLevel.Normal)
          {
            var request = EntitiesAdapter.CreateFmRegisterTransactionRequest(transaction);
            transaction = storage.Update(transaction, item => EntitiesState.UpdateRegisterTransactionApdu(item, request));
            response = fmDriver.RegisterTransaction(request);
          }
          else
          {
            var request = EntitiesAdapter.CreateFmRegisterTransactionWithReceiptRequest(transaction);
            transaction = storage.Update(transaction, item => EntitiesState.UpdateRegisterTransactionApdu(item, request));
            response = fmDriver.RegisterTransactionWithReceipt(request);
          }
        }

        // After success, records the module response, makes sure the session exists in storage and
        // wakes the upload and close workers.
        transaction = storage.Update(transaction, item => EntitiesState.UpdateAfterRegisteredInFm(item, response));
        CheckInsertSession(transaction.FmDeviceNumber, transaction.FmSessionNumber);
        recurringUploadTransaction.WakeUp();
        recurringCloseSession.WakeUp();
      }
      catch(DeviceException)
      {
        // On a module error, an attempt still marked Registering is checked against the module
        // before the outcome is saved.
        if(transaction.RegistrationInFmStatus == RegistrationInFmStatus.Registering)
        {
          isRegistered = CheckIfRegistered(transaction);
        }
        transaction = storage.Update(transaction, item => EntitiesState.UpdateCheckRegistered(item, isRegistered));
        // When the transaction is definitely not registered and is not a prepayment, the order's
        // transactions of the same refund kind are deleted if none is registered. A later DoCheque
        // then rebuilds them.
        if(transaction.RegistrationInFmStatus == RegistrationInFmStatus.NotRegistered
           && !transaction.IsPrepay)
        {
          CheckRemoveTransactions(transaction.OrderId, transaction.IsPrepay, 
            transaction.FmTransactionType == FmTransactionType.CashRefund
            || transaction.FmTransactionType == FmTransactionType.NonCashRefund);
        }
        throw;
      }

      PluginContext.Log.Info($"RegisterTransaction.Process - registered transaction.Id={transaction.Id}");

      return response;
    }

    /// <summary>
    /// Compares the module's last transaction with the numbers saved before the attempt. If
    /// TransactionNumberBefore is 41 and the module's last is 41, or 0, the attempt did not land. A
    /// last of 42 with matching sum, type and session means it did. Any other state throws, since
    /// storage and module disagree.
    /// </summary>
    private bool CheckIfRegistered(Transaction transaction)
    {
      PluginContext.Log.Info($"RegisterTransaction.CheckDuplicate transaction.Id={transaction.Id}");

      var lastTransactionInFm = fmDriver.GetLastTransaction();
      var lastSessionInFm = fmDriver.GetModuleInfo().GetLastSession();

      bool isRegistered;
      if(lastTransactionInFm.TransactionNumber == 0)
      // если последней в ФМ не найдено транзакции, которую нужно проверить
        isRegistered = false;
      else if(lastTransactionInFm.TransactionNumber == transaction.TransactionNumberBefore)
        isRegistered = false;
      // если последней в ФМ найдена та же самая транзакция, для проверки
      else if(lastTransactionInFm.TransactionNumber == transaction.TransactionNumberBefore + 1
              && (long) lastTransactionInFm.Sum == transaction.Sum
              && lastTransactionInFm.TransactionType == transaction.FmTransactionType
              && lastSessionInFm.Number == transaction.SessionNumberBefore)
        isRegistered = true;
      else
        throw new DeviceException(PluginResources.ErrorStorageDataMissing);

      PluginContext.Log.Info($"RegisterTransaction.CheckDuplicate completed with result: isRegistered={isRegistered}");

      return isRegistered;
    }

    /// <summary>
    /// Deletes the order's stored transactions for the given prepay and refund flags, but only when
    /// every one of them is NotRegistered. A single registered row keeps them all, and an empty
    /// match does nothing.
    /// </summary>
    private void CheckRemoveTransactions(Guid orderId, bool isPrepay, bool isRefund)
    {
      var transactions = storage.Get(orderId, isPrepay, isRefund).ToArray();
      if(transactions.Any())
      {
        if(transactions.All(item => item.RegistrationInFmStatus == RegistrationInFmStatus.NotRegistered))
        {
          foreach(var transaction in transactions)
          {
            storage.Delete(transaction);
          }
        }
      }
    }

    private State state = State.Stopped;
    private string statusMessage = "";

    /// <summary>
    /// A null lease keeps this remoted object alive for as long as its application domain, instead
    /// of expiring after the default remoting lease.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      return null;
    }

    /// <summary>
    /// The message defaults to empty, so each state change clears any earlier status text.
    /// </summary>
    private void SetState(State newState, string message = "")
    {
      state = newState;
      statusMessage = message;
    }

    /// <summary>
    /// Any state other than the expected one, including Starting or Stopping, raises the
    /// not-started error.
    /// </summary>
    private void CheckState(State expectedState)
    {
      if (state != expectedState)
        throw new DeviceNotStartedException(PluginResources.ErrorDeviceNotStarted);
    }

    /// <summary>
    /// A stored status message overrides the default text. Starting and Stopping produce an empty
    /// comment.
    /// </summary>
    public DeviceInfo GetDeviceInfo()
    {
      var msg = "";
      switch(state)
      {
        case State.Stopped:
          msg = !string.IsNullOrWhiteSpace(statusMessage)
            ? statusMessage
            : PluginResources.Info_DeviceStoppedState;
          break;
        case State.Started:
          msg = !string.IsNullOrWhiteSpace(statusMessage)
            ? statusMessage
            : PluginResources.Info_DeviceStartedState;
          break;
      }

      return new DeviceInfo { State = state, Comment = msg, Settings = Settings.CashRegisterSettings };
    }

    /// <summary>
    /// Opens the module, syncs storage with it, and starts the workers. A second call while Started
    /// does nothing. The port is parsed before any driver is created, so a bad value fails with
    /// nothing to undo.
    /// </summary>
    public void Start()
    {
      if(state == State.Started)
        return;
      PluginContext.Log.Info("Start");
      SetState(State.Starting);

      disposables = new StackDisposable();
      try
      {
        if(!int.TryParse(Settings.Port.Value, out var port))
          throw new DeviceException(PluginResources.InvalidPortNumberFormat, Settings.Port.Value);

        lock(fmDriverLock)
        {
          fmDriver = new FmDriver {ReaderName = string.Empty};
          // The driver is pushed before Connect so a failed connection is still disposed by the
          // catch block.
          disposables.Push(fmDriver);
          fmDriver.Connect();

          ReadSettings();

          // The server client is only configured here; uploads connect on demand and disconnect
          // after idling.
          ofmDriver = new OfmClientDriver {HostAddress = Settings.ServerAddress.Value, HostPort = port};

          CheckInsertSessions();
        }

        // Each worker pairs a select function with a process function, a lock and a one-minute
        // period. Module workers share fmDriverLock; upload workers share ofmDriverLock.
        recurringRegisterTransaction = new RecurringAction<Transaction, FmTransactionResponse>(
          RegisterTransaction_Select, RegisterTransaction_Process, fmDriverLock, TimeSpan.FromMinutes(1));
        recurringUploadTransaction = new RecurringAction<Transaction, ServerResponsePacket>(
          UploadTransaction_Select, UploadTransaction_Process, ofmDriverLock, TimeSpan.FromMinutes(1));
        recurringCloseSession = new RecurringAction<Session, FmGetBatchResponse>(
          CloseSession_Select, CloseSession_Process, fmDriverLock, TimeSpan.FromMinutes(1));
        recurringUploadSession = new RecurringAction<Session, ServerResponsePacket>(
          UploadSession_Select, UploadSession_Process, ofmDriverLock, TimeSpan.FromMinutes(1));
        recurringRemoveSession = new RecurringAction<Session, Unit>(
          RemoveSession_Select, RemoveSession_Process, fmDriverLock, TimeSpan.FromMinutes(1));

        disposables.Push(ofmDriver);
        disposables.Push(recurringRegisterTransaction);
        disposables.Push(recurringUploadTransaction);
        disposables.Push(recurringCloseSession);
        disposables.Push(recurringUploadSession);
        disposables.Push(recurringRemoveSession);

        // Waking every worker at start processes whatever was left pending in storage from before.
        recurringRegisterTransaction.WakeUp();
        recurringUploadTransaction.WakeUp();
        recurringCloseSession.WakeUp();
        recurringUploadSession.WakeUp();
        recurringRemoveSession.WakeUp();

        SetState(State.Started);
      }
      catch(DeviceException ex)
      {
        disposables.Dispose();
        SetState(State.Stopped);
        PluginContext.Log.Error("Start failed with error: " + ex.Message);
        throw;
      }
      PluginContext.Log.Info("Start - Ok");
    }

    /// <summary>
    /// Stopping while already Stopped does nothing. Disconnect and disposal happen under the lock
    /// handed to the module workers, so no module step runs during teardown.
    /// </summary>
    public void Stop()
    {
      if (state == State.Stopped)
        return;
      PluginContext.Log.Info("Stop");
      SetState(State.Stopping);
      lock (fmDriverLock)
      {
        fmDriver.Disconnect();
        disposables?.Dispose();
      }
      SetState(State.Stopped);
      PluginContext.Log.Info("Stop OK");
    }

    /// <summary>
    /// Replaces settings by stopping, rebuilding the wrapper and restarting only if the device was
    /// running before. The cast throws InvalidCastException for settings that are not cash-register
    /// settings.
    /// </summary>
    public void Setup(DeviceSettings newSettings)
    {
      if (newSettings is null)
        throw new ArgumentNullException("newSettings");
      var started = state == State.Started;
      PluginContext.Log.Info("Setup");
      lock(fmDriverLock)
      {
        Stop();
        Settings = new UzbekistanSettings((CashRegisterSettings) newSettings);
        if(started)
          Start();
      }
      PluginContext.Log.Info("Setup OK");
    }

    private UzbekistanSettings Settings { get; set; }

    /// <summary>
    /// Removing the device only stops it; stored transactions and sessions stay on disk.
    /// </summary>
    public void RemoveDevice()
    {
      PluginContext.Log.Info("Remove Device");
      Stop();
      PluginContext.Log.Info("Remove Device - Ok");
    }

    /// <summary>
    /// Registers a cheque. It clears stale unregistered rows for the order, waits for the workers
    /// to go idle, and checks storage against the module. It then reuses or creates transactions
    /// and waits for the register worker. Registered transactions are printed in the background,
    /// and the module's counters are returned.
    /// </summary>
    public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager)
    {
      PluginContext.Log.Info("DoCheque");
      CheckState(State.Started);

      if(chequeTask is null)
        throw new ArgumentNullException("chequeTask");

      try
      {
        if (chequeTask.PrepaymentId == null)
        {
          // Only non-prepayment cheques reach here, so the prepay flag passed is false.
          CheckRemoveTransactions(chequeTask.OrderId, chequeTask.PrepaymentId != null, chequeTask.IsRefund);
        }

        WaitNoMoreData();

        var transactions = new Transaction[0];
        lock(fmDriverLock)
        {
          var deviceInfo = fmDriver.GetModuleInfo();
          var actualLastSession = deviceInfo.GetLastSession();
          if (actualLastSession != null && !actualLastSession.IsClosed)
          {
            var fmTransactionInfo = fmDriver.GetLastTransaction();
            // With a session open, the newest stored transaction must carry the module's session
            // and last transaction numbers. If the module says 57 and storage's newest is 56, the
            // cheque is refused as a storage mismatch.
            var transactionInfo = storage.GetAllTransaction((int) deviceInfo.DeviceNumber, (int) actualLastSession.Number)
              .OrderByDescending(t => t.Id).FirstOrDefault();
            if(transactionInfo == null
              || transactionInfo.FmSessionNumber != actualLastSession.Number
              || transactionInfo.FmTransactionNumber != fmTransactionInfo.TransactionNumber)
            {
              throw new DeviceException(PluginResources.ErrorStorageDataMissing);
            }
          }

          // Prepayment cheques never reuse stored rows; they always get new transactions.
          if(chequeTask.PrepaymentId == null)
          {
            transactions = storage.Get(chequeTask.OrderId, chequeTask.PrepaymentId != null, chequeTask.IsRefund).ToArray();
          }
          if (!transactions.Any())
          {
            // Session records are synced first so the new transactions' session has a storage
            // entry.
            CheckInsertSessions();
            transactions = EntitiesAdapter.CreateTransactions(chequeTask, cachedDetailLevel);
            storage.Insert(transactions);
            foreach(var transaction in transactions)
            {
              PluginContext.Log.Info($"New transaction: id={transaction.Id}, Sum={transaction.Sum}, " +
                                     $"type={transaction.FmTransactionType}");
            }
          }
        }

        Transaction[] printTransactions;
        try
        {
          // A timeout or device error is tolerated if at least one of the cheque's transactions
          // reached Registered. The error is rethrown only when none did.
          if(!recurringRegisterTransaction.Wait(null, registerTransactionTimeout))
            throw new DeviceException(PluginResources.ErrorRegisterTransactionTimeout);
          printTransactions = storage.Get(transactions.Select(t => t.Id)).ToArray();
        }
        catch(DeviceException)
        {
          printTransactions = storage.Get(transactions.Select(t => t.Id)).ToArray();
          if(printTransactions.All(t => t.RegistrationInFmStatus != RegistrationInFmStatus.Registered))
          {
            throw;
          }
        }

        var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
        if(order is null)
        {
          PluginContext.Log.Info($"Order id={chequeTask.OrderId} not found");
        }
        else
        {
          // Printing runs off the calling thread, and each receipt's failure is only logged, so a
          // printer problem never fails a registered cheque.
          Task.Run(() =>
          {
            foreach(var transaction in printTransactions.Where(t => t.RegistrationInFmStatus == RegistrationInFmStatus.Registered))


              try
              {
                PrintCheque(chequeTask, transaction, order);
              }
              catch(Exception ex)
              {
                PluginContext.Log.Info($"Failed to print cheque, error: {ex}");
              }
          });
        }

        PluginContext.Log.Info("DoCheque - Ok");
        return GetCashRegisterData();
      }
      catch(DeviceException ex)
      {
        PluginContext.Log.Error("DoCheque failed with error: " + ex.Message);
        throw;
      }
    }

    /// <summary>
    /// Reports only the module's device number, as an invariant string, and its last transaction
    /// number as the document number. All other result fields stay empty.
    /// </summary>
    public CashRegisterResult GetCashRegisterData()
    {
      PluginContext.Log.Info("GetCashRegisterData");
      CheckState(State.Started);

      FmGetModuleInfoResponse deviceInfo;
      FmTransactionResponse transactionInfo;
      lock(fmDriverLock)
      {
        deviceInfo = fmDriver.GetModuleInfo();
        transactionInfo = fmDriver.GetLastTransaction();
      }
      var deviceNumber = deviceInfo.DeviceNumber.ToString(CultureInfo.InvariantCulture);
      var docNumber = (int) transactionInfo.TransactionNumber;

      PluginContext.Log.Info("GetCashRegisterData OK");
      return new CashRegisterResult(default(decimal?), default(decimal?), default(int?),
                                    deviceNumber, docNumber, default(int?), default(int?), null);
    }

    /// <summary>
    /// A Z report is the session close; it throws when no session is open or the close worker times
    /// out.
    /// </summary>
    public CashRegisterResult DoZReport(string cashierName, string cashierTaxpayerId, bool printEklzReport, IViewManager viewManager)
    {
      PluginContext.Log.Info("DoZReport");
      CheckState(State.Started);

      try
      {
        // если есть смена, закрываем ее
        CloseSession();

        PluginContext.Log.Info("DoZReport - Ok");
        return GetCashRegisterData();
      }
      catch(DeviceException ex)
      {
        PluginContext.Log.Error("DoZReport failed with error: " + ex.Message);
        throw;
      }
    }

    /// <summary>
    /// Only the session status field is filled; any other requested field is ignored.
    /// </summary>
    public CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields)
    {
      PluginContext.Log.Info("GetCashRegisterStatus");
      CheckState(State.Started);

      var resultData = new CashRegisterStatus();

      try
      {
        lock(fmDriverLock)
        {
          foreach(var field in statusFields)
          {
            // Состояние смены
            if(field == CashRegisterStatusField.SessionStatus)
            {
              var models = fmDriver.GetModuleInfo();
              var lastSession = models.GetLastSession();
              if(lastSession == null || lastSession.IsClosed)
                resultData.SessionStatus = 0; // смена закрыта
              else
                resultData.SessionStatus = 1; // смена открыта
            }
          }
        }

        PluginContext.Log.Info("GetCashRegisterStatus - Ok");
        return resultData;
      }
      catch(DeviceException ex)
      {
        PluginContext.Log.Error("GetCashRegisterStatus failed with error: " + ex.Message);
        throw;
      }
    }

    /// <summary>
    /// Sends nothing to the module; it returns the current counters.
    /// </summary>
    public CashRegisterResult DoXReport(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
    {
      CheckState(State.Started);
      PluginContext.Log.Info("DoXReport");
      PluginContext.Log.Info("DoXReport - Ok");
      return GetCashRegisterData();
    }

    /// <summary>
    /// Logs only; no text reaches a printer.
    /// </summary>
    public void PrintText(string text)
    {
      CheckState(State.Started);
      PluginContext.Log.Info("PrintText");
    }

    /// <summary>
    /// Sends no command to the module; it only checks state and logs.
    /// </summary>
    public void DoOpenSession(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
    {
      CheckState(State.Started);
      PluginContext.Log.Info("DoOpenSession");
      PluginContext.Log.Info("DoOpenSession - Ok");
    }

    /// <summary>
    /// Sends nothing to the module. The GetCashRegisterData call still requires Started and throws
    /// otherwise.
    /// </summary>
    public CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager)
    {
      PluginContext.Log.Info($"DoPayIn sum={sum}");
      PluginContext.Log.Info("DoPayIn - Ok");
      return GetCashRegisterData();
    }

    public CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager)
    {
      CheckState(State.Started);
      PluginContext.Log.Info($"DoPayOut sum={sum}");
      PluginContext.Log.Info("DoPayOut - Ok");
      return GetCashRegisterData();
    }

    public void OpenDrawer(string cashierName, string cashierTaxpayerId, IViewManager viewManager)
    {
      CheckState(State.Started);
    }

    /// <summary>
    /// Always reports a closed drawer.
    /// </summary>
    public Boolean IsDrawerOpened()
    {
      PluginContext.Log.Info("IsDrawerOpened");
      return false;
    }

    /// <summary>
    /// Advertises the two DirectIo commands and declares that electronic journal queries by last
    /// session are not available.
    /// </summary>
    public QueryInfoResult GetQueryInfo()
    {
      PluginContext.Log.Info("GetQueryInfo");
      var result = new QueryInfoResult();

      result.SupportedCommands = supportedCommands;

      result.CapQueryElectronicJournalByLastSession = false;
      PluginContext.Log.Info("GetQueryInfo - Ok");
      return result;
    }

    /// <summary>
    /// Dispatches by exact, case-sensitive command name; any other name raises an unknown-command
    /// error.
    /// </summary>
    public DirectIoResult DirectIo(CommandExecute execute)
    {
      CheckState(State.Started);
      if(execute.Name == "GetInfo")
      {
        return GetInfoDirectIo();
      }
      else if(execute.Name == "CloseSessionInFm")
      {
        return CloseSessionDirectIo();
      }
      else
      {
        throw new DeviceException(PluginResources.ErrorUnknownDirectIoCommand, execute.Name);
      }
    }

    public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
    {
      PluginContext.Log.Error("DoBillCheque - not supported");
      throw new DeviceException(PluginResources.ErrorBillNotSupported);
    }

    public void DoCorrection(CorrectionTask task, IViewManager viewManager)
    {
      PluginContext.Log.Error("DoCorrection - not supported");
      throw new DeviceException(PluginResources.ErrorCorrectionNotSupported);
    }

    public void CustomerDisplayIdle(TimeSpan timeToIdle)
    {
      PluginContext.Log.Info("CustomerDisplayIdle not supported");
    }

    public void CustomerDisplayText(CustomerDisplayTextTask task)
    {
      PluginContext.Log.Info("CustomerDisplayText not supported");
    }

    /// <summary>
    /// Returns a fixed capability set, including no cheque cancellation support.
    /// </summary>
    public CashRegisterDriverParameters GetCashRegisterDriverParameters()
    {
      return new CashRegisterDriverParameters
               {
                 CanPrintText = true, CanPrintBarcode = true, CanPrintQRCode = true,
                 CanUseFontSizes = true, Font0Width = 42, Font1Width = 21, Font2Width = 21,
                 IsCancellationSupported = false, ZeroCashOnClose = true
               };
    }

    /// <summary>
    /// Blocks until the register worker and then the close worker report completion. If the first
    /// wait fails, the second is skipped and a timeout error is raised.
    /// </summary>
    private void WaitNoMoreData()
    {
      if(!recurringRegisterTransaction.Wait(null, registerTransactionTimeout)
        || !recurringCloseSession.Wait(null, zReportTimeout))
      {
        throw new DeviceException(PluginResources.ErrorOperationWaitTimeout);
      }
    }

    /// <summary>
    /// Needs a connected fmDriver. It refreshes the values that new transactions, new sessions and
    /// upload selection read.
    /// </summary>
    private void ReadSettings()
    {
      var deviceInfo = fmDriver.GetModuleInfo();
      cachedDetailLevel = deviceInfo.DetailLevel;
      cachedDeviceNumber = (int) deviceInfo.DeviceNumber;
      cachedIsBatchMode = Settings.BatchMode.Value;
    }

    /// <summary>
    /// Selects a transaction to upload on its own. This happens only for the open last session of
    /// the cached device, and only when that session is neither Simple nor batch mode. Batch-mode
    /// transactions go up together with their session instead.
    /// </summary>
    private Transaction UploadTransaction_Select()
    {
      var session = storage.GetLastSession(cachedDeviceNumber);
      if(session is null || session.IsClosed)
      {
        PluginContext.Log.Info($"UploadTransaction.Select - session not opened");
        return null;
      }

      if(session.FmDetailLevel == (byte) FmDetailLevel.Simple)
      {
        PluginContext.Log.Info($"UploadTransaction.Select - do not upload in simplified mode");
        return null;
      }

      if(session.IsBatchMode)
      {
        PluginContext.Log.Info($"UploadTransaction.Select - do not upload in batch mode");
        return null;
      }

      var transaction = storage.GetFirstTransactionToUpload(cachedDeviceNumber, session.Number);
      if(transaction is null)
      {
        PluginContext.Log.Info($"UploadTransaction.Select - no transactions to upload");
        return null;
      }

      PluginContext.Log.Info($"UploadTransaction.Select - id={transaction.Id}, orderId={transaction.OrderId}");
      return transaction;
    }

    /// <summary>
    /// Uploads one transaction while holding connectLock. The request is saved before sending, so
    /// the attempt is on record if sending fails. The response is saved afterwards, and the session
    /// upload worker is woken. The finally block schedules a disconnect whether or not the send
    /// succeeded.
    /// </summary>
    private ServerResponsePacket UploadTransaction_Process(Transaction transaction)
    {
      ServerResponsePacket serverResponse;
      try
      {
        lock(connectLock)
        {
          Connect();
          var serverRequest = EntitiesAdapter.CreateUploadTransactionRequest(transaction);
          storage.Update(transaction, item => EntitiesState.UpdateBeforeUpload(item, serverRequest));
          serverResponse = ofmDriver.SendRequest(serverRequest);
        }
        storage.Update(transaction, item => EntitiesState.UpdateAfterUpload(item, serverResponse));
        recurringUploadSession.WakeUp();
      }
      finally
      {
        ScheduleDisconnect();
      }
      PluginContext.Log.Info($"UploadTransaction.Process - uploaded transaction.Id={transaction.Id}");

      return serverResponse;
    }

    /// <summary>
    /// Returns the first session the server has not yet accepted, or null.
    /// </summary>
    private Session UploadSession_Select()
    {
      var session = storage.GetFirstNotRegisteredOnServerSession();
      if(session != null)
        PluginContext.Log.Info($"UploadSession.Select - id={session.Id}, orderId={session.Number}");
      else
        PluginContext.Log.Info($"UploadSession.Select - no sessions to upload");
      return session;
    }

    /// <summary>
    /// Uploads a session under connectLock. Batch-mode sessions that have transactions are sent
    /// together with them; other sessions go alone. Success wakes the remove worker, because an
    /// accepted session can then be dropped from the module.
    /// </summary>
    private ServerResponsePacket UploadSession_Process(Session session)
    {
      ServerResponsePacket serverResponse;
      try
      {
        lock(connectLock)
        {
          Connect();
          var transactions = storage.GetAllTransaction(session.DeviceNumber, session.Number);
          ServerRequestPacket request;
          if(session.IsBatchMode && transactions.Any())
          {
            request = EntitiesAdapter.CreateUploadSessionInBatchModeRequest(session, transactions);
          }
          else
          {
            request = EntitiesAdapter.CreateUploadSessionRequest(session);
          }
          storage.Update(session, item => EntitiesState.UpdateBeforeUpload(item, request));
          serverResponse = ofmDriver.SendRequest(request);
        }
        storage.Update(session, item => EntitiesState.UpdateAfterUpload(item, serverResponse));
        recurringRemoveSession.WakeUp();
      }
      finally
      {
        ScheduleDisconnect();
      }
      PluginContext.Log.Info($"UploadSession.Process - uploaded session.Id={session.Id}, number={session.Number}");

      return serverResponse;
    }

    /// <summary>
    /// Cancelling any pending timed disconnect first stops it from closing the connection this
    /// upload is about to use.
    /// </summary>
    private void Connect()
    {
      disconnectCts?.Cancel();

      ofmDriver.Connect();
    }

    private void Disconnect()
    {
      disconnectCts?.Cancel();

      ofmDriver.Disconnect();
    }

    /// <summary>
    /// Restarts the idle timer while a connection is open. Each upload replaces the pending timer,
    /// so uploads at 0 and 6 seconds disconnect at 16. NotOnCanceled skips the continuation after a
    /// cancel, and the lock orders it against a new upload.
    /// </summary>
    private void ScheduleDisconnect()
    {
      lock(connectLock)
      {
        if(!ofmDriver.Connected)
        {
          return;
        }

        disconnectCts?.Cancel();

        disconnectCts = new CancellationTokenSource();

        Task.Delay(disconnectTimeout, disconnectCts.Token).ContinueWith(_ =>
        {
          lock(connectLock)
          {
            if(disconnectCts is null || !disconnectCts.IsCancellationRequested)
            {
              Disconnect();
            }
          }
        }, TaskContinuationOptions.NotOnCanceled);
      }
    }
  }
}

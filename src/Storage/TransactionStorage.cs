/*
 * Persists Transaction and Session rows in a SQL Server Compact file through LINQ to SQL. Each
 * public method takes the gate lock, creates a short-lived DataContext over the one shared
 * connection, runs a query or submits changes, and disposes the context before releasing the lock.
 * The "first ... by Id" queries hand out rows in insertion order, so callers work through
 * registration in the fiscal module, upload to the server and removal as queues.
 * BackupAndRemoveSession zips the database file before deleting rows, and Dispose closes the
 * shared connection, after which the instance cannot be used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.FrameworkHelpers;


namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage
{
    /// <summary>
    /// Fiscal transactions storage.
    /// </summary>
    public sealed class TransactionStorage : IDisposable
    {
        /// <summary>
        /// DbConnection.
        /// </summary>
        private readonly IDbConnection connection;

        /// <summary>
        /// The Data Source placeholder receives DatabaseFileFullPath. In SQL Server Compact terms
        /// this caps the file at 2048 MB, waits up to 300000 ms (five minutes) for a lock and
        /// flushes to disk every second.
        /// </summary>
        private const string ConnectionStringFormat = "Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; " +
                                                      "SSCE:Default Lock Timeout=300000; Flush interval = 1";
        /// <summary>
        /// Used both to stamp archive names and to parse them back in DeleteOldBackups. Changing it
        /// leaves existing archives unparseable, so they would never be deleted.
        /// </summary>
        private const string ZipFilesDateFormat = "yyyy-MM-dd_HH-mm-ss";
        private const string DatabaseName = "Store";
        private const string DbExtension = ".sdf";
        /// <summary>
        /// Archives whose name stamp is older than this many days are deleted each time a new
        /// archive is written.
        /// </summary>
        private const int DaysToSaveBackup = 30;

        /// <summary>
        /// Name of database file.
        /// </summary>
        public string DbFileName
        {
            get { return DatabaseName + DbExtension; }
        }

        /// <summary>
        /// Database file full path.
        /// </summary>
        public string DatabaseFileFullPath { get; }

        /// <summary>
        /// One lock per instance serializes every call that touches the shared connection, because
        /// contexts on the same connection must not run concurrently.
        /// </summary>
        private readonly object gate = new object();

        /// <summary>
        /// Creates the folder when it is missing and opens or creates the database file inside it.
        /// For example, storagePath "D:\fm" gives DatabaseFileFullPath "D:\fm\Store.sdf".
        /// </summary>
        public TransactionStorage(string storagePath)
        {
            lock (gate)
            {
                if (storagePath == null)
                {
                    throw new ArgumentNullException(nameof(storagePath));
                }

                if (!Directory.Exists(storagePath))
                {
                    Directory.CreateDirectory(storagePath);
                }

                DatabaseFileFullPath = Path.Combine(storagePath, DbFileName);
                var connectionString = string.Format(ConnectionStringFormat, DatabaseFileFullPath);
                // The connection is not opened here; CheckDatabase opens it only when the file
                // already exists and opens without error.
                connection = new SqlCeConnection(connectionString);
                CheckDatabase();
            }
        }

        /// <summary>
        /// Gets transaction by Id.
        /// </summary>
        public Transaction Get(long id)
        {
            lock (gate)
            {
                // Returns null when no row has this Id; the primary key rules out more than one
                // match.
                using (var dataContext = GetDataContext())
                    return dataContext.Transactions.SingleOrDefault(t => t.Id == id);
            }
        }

        /// <summary>
        /// Gets transactions by ids.
        /// </summary>
        public Transaction[] Get(IEnumerable<long> ids)
        {
            // Runs one query per id and keeps the caller's order. Ids with no row are skipped, so
            // the result can be shorter than the input, and a repeated id yields the row twice.
            lock (gate)
            {
                // ToArray runs inside the using block; without it the deferred SelectMany would
                // query after the context is disposed.
                using (var dataContext = GetDataContext())
                    return ids.SelectMany(
                        id =>
                        {
                            var t = dataContext.Transactions.SingleOrDefault(i => i.Id == id);

                            if (t == null)
                            {
                                return new Transaction[0];
                            }

                            return new[] { t };
                        }).ToArray();
            }
        }

        /// <summary>
        /// Gets transactions by order id.
        /// </summary>
        public Transaction[] Get(Guid orderId, bool isPrepay, bool isRefund)
        {
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    // Only rows of this order with the matching prepay flag are considered before
                    // the type filter below.
                    IQueryable<Transaction> request = dataContext.Transactions.Where(t =>
                        (t.OrderId == orderId)
                        && (t.IsPrepay == isPrepay));

                    // A refund request returns CashRefund or NonCashRefund rows, otherwise
                    // CashSale or NonCashSale rows; other transaction types are never returned by
                    // this method.
                    request = isRefund
                        ? request.Where(t =>
                            (t.FmTransactionType == FmTransactionType.CashRefund)
                            | (t.FmTransactionType == FmTransactionType.NonCashRefund))
                        : request.Where(t =>
                            (t.FmTransactionType == FmTransactionType.CashSale)
                            | (t.FmTransactionType == FmTransactionType.NonCashSale));

                    return request.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets transactions of the specified session ordered by Id.
        /// </summary>
        public Transaction[] GetAllTransaction(int deviceNumber, int sessionNumber)
        {
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                    return
                        dataContext.Transactions.OrderBy(t => t.Id)
                            .Where(t => t.FmDeviceNumber == deviceNumber && t.FmSessionNumber == sessionNumber)
                            .ToArray();
            }
        }

        /// <summary>
        /// Inserts new transactions.
        /// </summary>
        public void Insert(Transaction[] transactions)
        {
            // The whole batch is rejected before anything is written if any element already has an
            // Id. An empty array submits nothing. On success all rows go in one SubmitChanges, and
            // their Ids are filled in afterwards.
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    if (transactions.Any(i => !i.IsNew()))
                    {
                        throw new Exception("There is any entity which is not new.");
                    }

                    dataContext.Transactions.InsertAllOnSubmit(transactions);
                    dataContext.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Updates transaction.
        /// </summary>
        public Transaction Update(Transaction transaction, Action<Transaction> fieldsAction)
        {
            // Reloads the row by Id in a fresh context and applies fieldsAction to that tracked
            // copy, so only changes made inside the delegate are saved. The caller should use the
            // returned object; a null delegate saves nothing. Throws when the row no longer
            // exists.
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    var dbTransaction = dataContext.Transactions.SingleOrDefault(i => i.Id == transaction.Id);

                    if (dbTransaction == null)
                    {
                        throw new Exception("There is no entity to update.");
                    }

                    fieldsAction?.Invoke(dbTransaction);
                    dataContext.SubmitChanges();

                    return dbTransaction;
                }
            }
        }

        /// <summary>
        /// Deletes transaction.
        /// </summary>
        public void Delete(Transaction transaction)
        {
            // Deletes by Id through a query, so a transaction with no matching row is a silent
            // no-op rather than an error.
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    var dbTransaction = dataContext.Transactions.Where(t => t.Id == transaction.Id);
                    dataContext.Transactions.DeleteAllOnSubmit(dbTransaction);
                    dataContext.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Gets the first transaction (by Id) that is not registered in FM.
        /// </summary>
        public Transaction GetFirstTransactionToRegister()
        {
            lock (gate)
            {
                // Also returns rows still marked Registering, so a row whose registration never
                // finished is handed out again instead of being skipped.
                using (var dataContext = GetDataContext())
                    return dataContext.Transactions.OrderBy(t => t.Id)
                        .FirstOrDefault(t => (t.RegistrationInFmStatus == RegistrationInFmStatus.NotRegistered || t.RegistrationInFmStatus == RegistrationInFmStatus.Registering));
            }
        }

        /// <summary>
        /// Gets the first transaction (by Id) in the specified session.
        /// </summary>
        public Transaction GetFirstTransactionInSession(int deviceNumber, int sessionNumber)
        {
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                    return
                        dataContext.Transactions.OrderBy(t => t.Id)
                            .FirstOrDefault(t => t.FmDeviceNumber == deviceNumber && t.FmSessionNumber == sessionNumber);
            }
        }

        /// <summary>
        /// Gets the first transaction to upload on server (by Id) in the specified session.
        /// </summary>
        public Transaction GetFirstTransactionToUpload(int deviceNumber, int sessionNumber)
        {
            lock (gate)
            {
                // Selects rows of this session already registered in the fiscal module but not yet
                // on the server, lowest Id first.
                using (var dataContext = GetDataContext())
                    return dataContext.Transactions.OrderBy(t => t.Id)
                        .FirstOrDefault(
                            t =>
                                t.FmDeviceNumber == deviceNumber &&
                                t.FmSessionNumber == sessionNumber &&
                                t.RegistrationInFmStatus == RegistrationInFmStatus.Registered &&
                                !t.IsRegisteredOnServer);
            }
        }

        /// <summary>
        /// Inserts new session.
        /// </summary>
        public void Insert(Session session)
        {
            // Checks for an existing row with the same Id instead of calling IsNew; a new session
            // with Id -1 passes and gets its generated Id after SubmitChanges.
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    var isSessionNotNew = dataContext.Sessions.Any(i => i.Id == session.Id);

                    if (isSessionNotNew)
                    {
                        throw new ArgumentException("Session is not new.");
                    }

                    dataContext.Sessions.InsertOnSubmit(session);
                    dataContext.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Updates session.
        /// </summary>
        public Session Update(Session session, Action<Session> fieldsAction)
        {
            // Follows the same reload, apply and submit steps as the transaction Update, but
            // signals a missing row with ArgumentException.
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    var dbSession = dataContext.Sessions.SingleOrDefault(i => i.Id == session.Id);

                    if (dbSession == null)
                    {
                        throw new ArgumentException("There is no entity to update.");
                    }

                    fieldsAction?.Invoke(dbSession);
                    dataContext.SubmitChanges();

                    return dbSession;
                }
            }
        }

        /// <summary>
        /// Gets session.
        /// </summary>
        public Session GetSession(int deviceNumber, int sessionNumber)
        {
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    // SingleOrDefault throws if two rows share this device and session number, and
                    // returns null when none does.
                    return dataContext.Sessions.SingleOrDefault(
                        t => t.DeviceNumber == deviceNumber &&
                             t.Number == sessionNumber);
                }
            }
        }

        /// <summary>
        /// Gets last session.(the one with max Id)
        /// </summary>
        public Session GetLastSession(int deviceNumber)
        {
            // Picks the highest Id, that is, the most recently inserted row, not the highest
            // session Number. This differs from FmPacketExtensions.GetLastSession, which orders by
            // Number.
            lock (gate)
            {
                using (var dataContext = GetDataContext())
                {
                    return dataContext.Sessions.Where(s => s.DeviceNumber == deviceNumber)
                        .OrderByDescending(t => t.Id)
                        .FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Gets session to close (Z-report).
        /// </summary>
        public Session GetFirstSessionToClose()
        {
            lock (gate)
            {
                // Requires an open session with its Z-report task received whose closing is
                // NotRegistered or Registering, so an unfinished closing is picked up again.
                using (var dataContext = GetDataContext())
                    return dataContext.Sessions.OrderBy(t => t.Id)
                        .FirstOrDefault(t =>
                            !t.IsClosed
                            && t.ZReportTaskReceived
                            && (t.ClosingInFmStatus == RegistrationInFmStatus.NotRegistered ||
                                t.ClosingInFmStatus == RegistrationInFmStatus.Registering));
            }
        }

        /// <summary>
        /// Gets session not registered on server.
        /// </summary>
        public Session GetFirstNotRegisteredOnServerSession()
        {
            lock (gate)
            {
                // Returns the oldest session whose closing is registered in the fiscal module but
                // not yet on the server.
                using (var dataContext = GetDataContext())
                    return dataContext.Sessions.OrderBy(t => t.Id)
                        .FirstOrDefault(t =>
                            t.ClosingInFmStatus == RegistrationInFmStatus.Registered && !t.IsRegisteredOnServer);
            }
        }

        /// <summary>
        /// Gets session to remove from FM.
        /// </summary>
        public Session GetFirstSessionToRemove()
        {
            lock (gate)
            {
                // Returns the oldest session registered both in the fiscal module and on the
                // server. It keeps being returned until its status changes or
                // BackupAndRemoveSession deletes it.
                using (var dataContext = GetDataContext())
                    return dataContext.Sessions.OrderBy(t => t.Id)
                        .FirstOrDefault(t =>
                            t.ClosingInFmStatus == RegistrationInFmStatus.Registered && t.IsRegisteredOnServer);
            }
        }

        /// <summary>
        /// Backups and removes session and transactions before one.
        /// </summary>
        public void BackupAndRemoveSession(Session session)
        {
            // The archive is written first; if zipping throws, nothing is deleted. The session row
            // is removed only when IsRemovedFromFm is set. The two SubmitChanges calls commit
            // separately, so session deletion is saved before transactions are touched.
            lock (gate)
            {
                ZipDatabase(session.Number);
                using (var dataContext = GetDataContext())
                {
                    var sessions =
                        dataContext.Sessions.Where(s =>
                            s.DeviceNumber == session.DeviceNumber &&
                            s.Number == session.Number &&
                            s.IsRemovedFromFm);
                    dataContext.Sessions.DeleteAllOnSubmit(sessions);
                    dataContext.SubmitChanges();

                    // Removes registered transactions of every session up to and including this
                    // one. For session 5 that covers sessions 1 to 5 of the device, whether or not
                    // each row was sent to the server.
                    var transactions = dataContext.Transactions.Where(t =>
                        t.FmDeviceNumber == session.DeviceNumber &&
                        t.RegistrationInFmStatus == RegistrationInFmStatus.Registered &&
                        t.FmSessionNumber <= session.Number);
                    dataContext.Transactions.DeleteAllOnSubmit(transactions);
                    dataContext.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Checks and create database if it doesn't exist.
        /// </summary>
        private void CheckDatabase()
        {
            // Runs once from the constructor, already inside the lock. It either creates a missing
            // database, opens an existing one, or upgrades a file in an older SQL Server Compact
            // format.
            using (var context = GetDataContext())
            {
                if (context.DatabaseExists())
                {
                    try
                    {
                        // Leaves the shared connection open for the object's lifetime; each
                        // DataContext then reuses it.
                        connection.Open();
                    }
                    catch (SqlCeInvalidDatabaseFormatException)
                    {
                        // Upgrade converts the file in place; the connection stays closed in this
                        // branch and contexts open it as needed.
                        using (var engine = new SqlCeEngine(context.Connection.ConnectionString))
                        {
                            engine.Upgrade();
                        }
                    }
                }
                else
                {
                    context.CreateDatabase();
                }
            }
        }

        /// <summary>
        /// Archives SDF databse file.
        /// </summary>
        private void ZipDatabase(int sessionNumber)
        {
            var fileFullPath = DatabaseFileFullPath;
            // For session 7 the name looks like "Store.sdf.<yyyy-MM-dd_HH-mm-ss>_session_7.zip"
            // next to the database file, which is the pattern DeleteOldBackups parses.
            var archiveFileFullPath = $"{fileFullPath}.{DateTime.Now.ToString(ZipFilesDateFormat)}_session_{sessionNumber}.zip";
            try
            {
                ZipHelper.ZipFile(archiveFileFullPath, fileFullPath, null, false, false);
                PluginContext.Log.Info("The database file is archived.");

                // Pruning runs only after a successful archive, so a failed zip never deletes
                // older backups.
                var deletedFiles = DeleteOldBackups();
                if (deletedFiles.Any())
                {
                    PluginContext.Log.Info($"Old archive files are deleted: {string.Join(Environment.NewLine, deletedFiles)}");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Can't copy db", ex);
                // Rethrowing stops BackupAndRemoveSession before any row is deleted.
                throw;
            }
        }

        /// <summary>
        /// Deletes archive files which are older than <see cref="DaysToSaveBackup"/>.
        /// </summary>
        private IReadOnlyCollection<string> DeleteOldBackups()
        {
            // Scans the database's own folder, which is where ZipDatabase writes its archives.
            var dirName = Path.GetDirectoryName(DatabaseFileFullPath);
            if (dirName == null)
            {
                throw new ArgumentNullException(nameof(dirName), "Invalid directory path.");
            }

            var result = new List<string>();

            var files = Directory.GetFiles(dirName, "*.zip");
            foreach (var file in files)
            {
                // The lazy group captures the time stamp and the session suffix is optional, so
                // archives named with or without "_session_N" both match.
                var match = Regex.Match(file, $@"{DbFileName}\.(.*?)(_session_\d+)?\.zip");
                // Zip files whose name does not match or whose stamp does not parse are skipped
                // and never deleted.
                if (!match.Success || !DateTime.TryParseExact(
                    match.Groups[1].Value,
                    ZipFilesDateFormat,
                    CultureInfo.CurrentUICulture,
                    DateTimeStyles.None,
                    out var archiveDateTime))
                {
                    continue;
                }

                // Compares local time against the stamp plus DaysToSaveBackup; an archive stamped
                // exactly 30 days ago is kept until that moment passes.
                if (DateTime.Now > archiveDateTime.AddDays(DaysToSaveBackup))
                {
                    File.Delete(file);
                    result.Add(file);
                }
            }

            // Returns the deleted paths so ZipDatabase can log them.
            return result.AsReadOnly();
        }

        /// <summary>
        /// Creates Linq2Sql context.
        /// </summary>
        private TransactionsDataContext GetDataContext()
        {
            // Every context wraps the same connection; contexts are created per call and disposed
            // at its end.
            return new TransactionsDataContext(connection);
        }

        /// <summary>
        /// Releases unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Taking the lock lets a call already in progress finish before the shared connection
            // is closed.
            lock (gate)
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Provides methods to work with Linq2Sql.
        /// </summary>
        private sealed class TransactionsDataContext : DataContext
        {
            /// <summary>
            /// Reads the table and column mapping from the attributes on Transaction and Session.
            /// </summary>
            public TransactionsDataContext(IDbConnection dbConnection) : base(dbConnection)
            {
            }

            public Table<Transaction> Transactions
            {
                get { return GetTable<Transaction>(); }
            }
            
            public Table<Session> Sessions
            {
                get { return GetTable<Session>(); }
            }
        }
    }
}

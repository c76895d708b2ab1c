/*
 * Maps one row of the Session table through LINQ to SQL attributes, holding a device session's
 * number, state flags, totals and stored packets. TransactionStorage inserts, queries, updates and
 * deletes these rows. An instance built in memory keeps Id -1, which IsNew reports, until
 * SubmitChanges inserts it and LINQ to SQL writes the generated key back.
 */
using System.Data.SqlTypes;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using System;
using System.Data.Linq.Mapping;


namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage
{
    [Table(Name = "Session")]
    public sealed class Session : IWithId<long>
    {
        /// <summary>
        /// The private setter is enough because LINQ to SQL sets the generated key itself after
        /// insert; -1 marks an entity that has never been stored.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public long Id { get; private set; } = -1;

        [Column]
        public int DeviceNumber { get; set; }

        [Column]
        public int Number { get; set; }

        [Column]
        public bool IsClosed { get; set; }

        /// <summary>
        /// Defaults to SqlDateTime.MinValue, the smallest value a SQL datetime column accepts;
        /// DateTime.MinValue would be out of range when an unset date is saved.
        /// </summary>
        [Column]
        public DateTime OpenDateTime { get; set; } = SqlDateTime.MinValue.Value;

        /// <summary>
        /// Uses the same minimum default, so a session that was never closed still saves without a
        /// range error.
        /// </summary>
        [Column(CanBeNull = true)]
        public DateTime CloseDateTime { get; set; } = SqlDateTime.MinValue.Value;

        [Column(CanBeNull = true)]
        public DateTime DateTime { get; set; } = SqlDateTime.MinValue.Value;

        [Column]
        public bool ZReportTaskReceived { get; set; }

        [Column]
        public RegistrationInFmStatus ClosingInFmStatus { get; set; }

        [Column]
        public byte FmDetailLevel { get; set; }

        [Column(CanBeNull = true)]
        public bool IsBatchMode { get; set; }

        [Column(CanBeNull = true)]
        public long Sum1 { get; set; }

        [Column(CanBeNull = true)]
        public long Sum2 { get; set; }

        [Column(CanBeNull = true)]
        public long Sum3 { get; set; }

        [Column(CanBeNull = true)]
        public long Sum4 { get; set; }

        [Column(CanBeNull = true)]
        public long VatSum1 { get; set; }

        [Column(CanBeNull = true)]
        public long VatSum2 { get; set; }

        [Column(CanBeNull = true)]
        public long VatSum3 { get; set; }

        [Column(CanBeNull = true)]
        public long VatSum4 { get; set; }

        [Column(CanBeNull = true)]
        public int TransactionsCount1 { get; set; }

        [Column(CanBeNull = true)]
        public int TransactionsCount2 { get; set; }

        [Column(CanBeNull = true)]
        public int TransactionsCount3 { get; set; }

        [Column(CanBeNull = true)]
        public int TransactionsCount4 { get; set; }

        [Column(CanBeNull = true)]
        public byte[] Digest { get; set; }

        [Column(CanBeNull = true)]
        public byte[] Signature { get; set; }

        [Column]
        public bool IsRegisteredOnServer { get; set; }

        [Column]
        public bool IsRemovedFromFm { get; set; }

        [Column(CanBeNull = true)]
        public FmTransactionType FmTransactionType { get; set; }

        [Column(CanBeNull = true)]
        public long Sum { get; set; }

        [Column(CanBeNull = true)]
        public long VatSum { get; set; }

        [Column(CanBeNull = true)]
        public byte[] FmSessionData { get; set; }

        [Column(CanBeNull = true)]
        public byte[] FmSessionDataInBatchMode { get; set; }

        [Column(CanBeNull = true)]
        public byte[] ServerResponseData { get; set; }

        [Column(CanBeNull = true)]
        public int RegInFmAttempts { get; set; }

        [Column(CanBeNull = true)]
        public byte[] ServerRequestData { get; set; }

        [Column(CanBeNull = true)]
        public int RegOnServerAttempts { get; set; }

        /// <summary>
        /// Sets only the identity and state fields given; every other column keeps its initializer
        /// or type default, such as zero sums and null byte arrays.
        /// </summary>
        public Session(int deviceNumber, int number, bool isClosed, RegistrationInFmStatus closingInFmStatus, DateTime openDateTime, bool isRegisteredOnServer, bool isRemovedFromFm)
        {
            DeviceNumber = deviceNumber;
            Number = number;
            IsClosed = isClosed;
            ClosingInFmStatus = closingInFmStatus;
            OpenDateTime = openDateTime;
            IsRegisteredOnServer = isRegisteredOnServer;
            IsRemovedFromFm = isRemovedFromFm;
        }

        /// <summary>
        /// LINQ to SQL needs a parameterless constructor to build instances when it reads rows.
        /// </summary>
        public Session()
        {
        }

        /// <summary>
        /// True only while Id still holds the -1 initializer, that is, before the row has been
        /// inserted.
        /// </summary>
        public bool IsNew() => Id == -1;
    }
}

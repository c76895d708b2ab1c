using System;
using System.Data.Linq.Mapping;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;


namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage
{
    /// <summary>
    /// One fiscal sale or refund, with its FM state snapshot before registration and the raw
    /// packets exchanged with the FM and the server.
    /// </summary>
    [Table(Name = "Transaction")]
    public sealed class Transaction : IWithId<long>
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)]
        public long Id { get; private set; } = -1;

        [Column]
        public Guid OrderId { get; set; }

        [Column]
        public bool IsPrepay { get; set; }

        [Column]
        public RegistrationInFmStatus RegistrationInFmStatus { get; set; }

        [Column]
        public bool IsRegisteredOnServer { get; set; }

        [Column]
        public FmTransactionType FmTransactionType { get; set; }

        /// <summary>
        /// Amounts are whole numbers in long, so no rounding happens in storage.
        /// </summary>
        [Column]
        public long Sum { get; set; }

        [Column]
        public long VatSum { get; set; }
        
        [Column]
        public string PaymentName { get; set; }

        /// <summary>
        /// Moment when transaction was made (creation or updating).
        /// </summary>
        [Column]
        public DateTime DateTime { get; set; }
        
        /// <summary>
        /// Is receipt present.
        /// </summary>
        [Column]
        public bool IsReceiptPresent { get; set; }
        
        /// <summary>
        /// Пречек documents.
        /// </summary>
        [Column]
        public byte[] ReceiptText { get; set; }

        /// <summary>
        /// Пречек documents sha1 hashsum.
        /// </summary>
        [Column]
        public byte[] ReceiptTextSha1 { get; set; }

        /// <summary>
        /// Detail level.
        /// </summary>
        [Column]
        public byte FmDetailLevel { get; set; }

        /// <summary>
        /// Session number before transaction.
        /// </summary>
        [Column(CanBeNull = true)]
        public int SessionNumberBefore { get; set; }
        
        /// <summary>
        /// Session is closed before transaction.
        /// </summary>
        [Column(CanBeNull = true)]
        public bool SessionIsClosedBefore { get; set; }

        /// <summary>
        /// The Before fields snapshot FM counters prior to this transaction; Sum1..4, VatSum1..4
        /// and TransactionsCount1..4 mirror the Session columns of the same names.
        /// </summary>
        [Column(CanBeNull = true)]
        public int TransactionNumberBefore { get; set; }

        [Column(CanBeNull = true)]
        public long Sum1Before { get; set; }

        [Column(CanBeNull = true)]
        public long Sum2Before { get; set; }

        [Column(CanBeNull = true)]
        public long Sum3Before { get; set; }

        [Column(CanBeNull = true)]
        public long Sum4Before { get; set; }

        [Column(CanBeNull = true)]
        public long VatSum1Before { get; set; }

        [Column(CanBeNull = true)]
        public long VatSum2Before { get; set; }

        [Column(CanBeNull = true)]
        public long VatSum3Before { get; set; }

        [Column(CanBeNull = true)]
        public long VatSum4Before { get; set; }

        [Column(CanBeNull = true)]
        public int TransactionsCount1Before { get; set; }

        [Column(CanBeNull = true)]
        public int TransactionsCount2Before { get; set; }

        [Column(CanBeNull = true)]
        public int TransactionsCount3Before { get; set; }

        [Column(CanBeNull = true)]
        public int TransactionsCount4Before { get; set; }

        /// <summary>
        /// FM device number.
        /// </summary>
        [Column(CanBeNull = true)]
        public int FmDeviceNumber { get; set; }

        /// <summary>
        /// FM transaction number.
        /// </summary>
        [Column(CanBeNull = true)]
        public int FmTransactionNumber { get; set; }
        
        /// <summary>
        /// FM session number.
        /// </summary>
        [Column(CanBeNull = true)]
        public int FmSessionNumber { get; set; }
        
        /// <summary>
        /// Requested APDU CLA.
        /// </summary>
        [Column(CanBeNull = true)]
        public byte FmApduRequestCla { get; set; }
        
        /// <summary>
        /// Requested APDU INS.
        /// </summary>
        [Column(CanBeNull = true)]
        public byte FmApduRequestIns { get; set; }
        
        /// <summary>
        /// Requested APDU P1.
        /// </summary>
        [Column(CanBeNull = true)]
        public byte FmApduRequestP1 { get; set; }
        
        /// <summary>
        /// Requested APDU P2.
        /// </summary>
        [Column(CanBeNull = true)]
        public byte FmApduRequestP2 { get; set; }
        
        /// <summary>
        /// Requested APDU DATA.
        /// </summary>
        [Column(CanBeNull = true)]
        public byte[] FmApduRequestData { get; set; }

        /// <summary>
        /// Response packet.
        /// </summary>
        [Column(CanBeNull = true)]
        public byte[] FmResponseData { get; set; }

        /// <summary>
        /// Packet sent to a server.
        /// </summary>
        [Column(CanBeNull = true)]
        public byte[] ServerRequestData { get; set; }
        
        /// <summary>
        /// Server response data.
        /// </summary>
        [Column(CanBeNull = true)]
        public byte[] ServerResponseData { get; set; }
        
        /// <summary>
        /// Counters of registration attempts; the store never changes them itself, callers do
        /// through Update.
        /// </summary>
        [Column(CanBeNull = true)]
        public int RegInFmAttempts { get; set; }

        [Column(CanBeNull = true)]
        public int RegOnServerAttempts { get; set; }

        /// <summary>
        /// Same convention as Session.IsNew: true only while Id still holds its initial -1.
        /// </summary>
        public bool IsNew() => Id == -1;
    }
}

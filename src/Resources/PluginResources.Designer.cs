namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class PluginResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal PluginResources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources.PluginResources", typeof(PluginResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string AmountShort {
            get {
                return ResourceManager.GetString("AmountShort", resourceCulture);
            }
        }

        internal static string BillFooterTotal {
            get {
                return ResourceManager.GetString("BillFooterTotal", resourceCulture);
            }
        }

        internal static string BillHeaderCashierPattern {
            get {
                return ResourceManager.GetString("BillHeaderCashierPattern", resourceCulture);
            }
        }

        internal static string BillHeaderOrderNumberPattern {
            get {
                return ResourceManager.GetString("BillHeaderOrderNumberPattern", resourceCulture);
            }
        }

        internal static string BillHeaderOrderOpenPattern {
            get {
                return ResourceManager.GetString("BillHeaderOrderOpenPattern", resourceCulture);
            }
        }

        internal static string BillHeaderTablePattern {
            get {
                return ResourceManager.GetString("BillHeaderTablePattern", resourceCulture);
            }
        }

        internal static string BillHeaderWaiterPattern {
            get {
                return ResourceManager.GetString("BillHeaderWaiterPattern", resourceCulture);
            }
        }

        internal static string Cash {
            get {
                return ResourceManager.GetString("Cash", resourceCulture);
            }
        }

        internal static string ChequeFooter {
            get {
                return ResourceManager.GetString("ChequeFooter", resourceCulture);
            }
        }

        internal static string ChequeHeader {
            get {
                return ResourceManager.GetString("ChequeHeader", resourceCulture);
            }
        }

        internal static string CloseSessionInFmDescription {
            get {
                return ResourceManager.GetString("CloseSessionInFmDescription", resourceCulture);
            }
        }

        internal static string Discount {
            get {
                return ResourceManager.GetString("Discount", resourceCulture);
            }
        }

        internal static string ErrorBillNotSupported {
            get {
                return ResourceManager.GetString("ErrorBillNotSupported", resourceCulture);
            }
        }

        internal static string ErrorCorrectionNotSupported {
            get {
                return ResourceManager.GetString("ErrorCorrectionNotSupported", resourceCulture);
            }
        }

        internal static string ErrorDeviceNotConnected {
            get {
                return ResourceManager.GetString("ErrorDeviceNotConnected", resourceCulture);
            }
        }

        internal static string ErrorDeviceNotStarted {
            get {
                return ResourceManager.GetString("ErrorDeviceNotStarted", resourceCulture);
            }
        }

        internal static string ErrorFmInstructionCodeFormat {
            get {
                return ResourceManager.GetString("ErrorFmInstructionCodeFormat", resourceCulture);
            }
        }

        internal static string ErrorFmInstructionMessageFormat {
            get {
                return ResourceManager.GetString("ErrorFmInstructionMessageFormat", resourceCulture);
            }
        }

        internal static string ErrorOperationWaitTimeout {
            get {
                return ResourceManager.GetString("ErrorOperationWaitTimeout", resourceCulture);
            }
        }

        internal static string ErrorRegisterTransaction {
            get {
                return ResourceManager.GetString("ErrorRegisterTransaction", resourceCulture);
            }
        }

        internal static string ErrorRegisterTransactionTimeout {
            get {
                return ResourceManager.GetString("ErrorRegisterTransactionTimeout", resourceCulture);
            }
        }

        internal static string ErrorServerConnectFormat {
            get {
                return ResourceManager.GetString("ErrorServerConnectFormat", resourceCulture);
            }
        }

        internal static string ErrorServerRequestFormat {
            get {
                return ResourceManager.GetString("ErrorServerRequestFormat", resourceCulture);
            }
        }

        internal static string ErrorServerReturnCodeFormat {
            get {
                return ResourceManager.GetString("ErrorServerReturnCodeFormat", resourceCulture);
            }
        }

        internal static string ErrorServerReturnMessageFormat {
            get {
                return ResourceManager.GetString("ErrorServerReturnMessageFormat", resourceCulture);
            }
        }

        internal static string ErrorStorageDataMissing {
            get {
                return ResourceManager.GetString("ErrorStorageDataMissing", resourceCulture);
            }
        }

        internal static string ErrorUnknownDirectIoCommand {
            get {
                return ResourceManager.GetString("ErrorUnknownDirectIoCommand", resourceCulture);
            }
        }

        internal static string ErrorZReportTimeout {
            get {
                return ResourceManager.GetString("ErrorZReportTimeout", resourceCulture);
            }
        }

        internal static string FmError_BatchIsOpened {
            get {
                return ResourceManager.GetString("FmError_BatchIsOpened", resourceCulture);
            }
        }

        internal static string FmError_BatchRegistrationRequired {
            get {
                return ResourceManager.GetString("FmError_BatchRegistrationRequired", resourceCulture);
            }
        }

        internal static string FmError_CardIsNotActivated {
            get {
                return ResourceManager.GetString("FmError_CardIsNotActivated", resourceCulture);
            }
        }

        internal static string FmError_CardIsNotInitialized {
            get {
                return ResourceManager.GetString("FmError_CardIsNotInitialized", resourceCulture);
            }
        }

        internal static string FmError_GlobalCounterOverflow {
            get {
                return ResourceManager.GetString("FmError_GlobalCounterOverflow", resourceCulture);
            }
        }

        internal static string FmError_MaxAmountInBatchExceeded {
            get {
                return ResourceManager.GetString("FmError_MaxAmountInBatchExceeded", resourceCulture);
            }
        }

        internal static string FmError_MaxBatchLimitExceeded {
            get {
                return ResourceManager.GetString("FmError_MaxBatchLimitExceeded", resourceCulture);
            }
        }

        internal static string FmError_MaxTransactionNumberExceeded {
            get {
                return ResourceManager.GetString("FmError_MaxTransactionNumberExceeded", resourceCulture);
            }
        }

        internal static string FmError_SessionNotFound {
            get {
                return ResourceManager.GetString("FmError_SessionNotFound", resourceCulture);
            }
        }

        internal static string FmError_SessionNotOpened {
            get {
                return ResourceManager.GetString("FmError_SessionNotOpened", resourceCulture);
            }
        }

        internal static string FmError_SessionNotRemoved {
            get {
                return ResourceManager.GetString("FmError_SessionNotRemoved", resourceCulture);
            }
        }

        internal static string FmError_SwCardIsNotDeactivated {
            get {
                return ResourceManager.GetString("FmError_SwCardIsNotDeactivated", resourceCulture);
            }
        }

        internal static string FmError_SwNoOriginalReceipt {
            get {
                return ResourceManager.GetString("FmError_SwNoOriginalReceipt", resourceCulture);
            }
        }

        internal static string FmError_SystemInternalError {
            get {
                return ResourceManager.GetString("FmError_SystemInternalError", resourceCulture);
            }
        }

        internal static string FmError_WrongAmount {
            get {
                return ResourceManager.GetString("FmError_WrongAmount", resourceCulture);
            }
        }

        internal static string FmError_WrongBatchId {
            get {
                return ResourceManager.GetString("FmError_WrongBatchId", resourceCulture);
            }
        }

        internal static string FmError_WrongCardUid {
            get {
                return ResourceManager.GetString("FmError_WrongCardUid", resourceCulture);
            }
        }

        internal static string FmError_WrongCounterNumber {
            get {
                return ResourceManager.GetString("FmError_WrongCounterNumber", resourceCulture);
            }
        }

        internal static string FmError_WrongServerCommandCode {
            get {
                return ResourceManager.GetString("FmError_WrongServerCommandCode", resourceCulture);
            }
        }

        internal static string FmError_WrongSignature {
            get {
                return ResourceManager.GetString("FmError_WrongSignature", resourceCulture);
            }
        }

        internal static string FmError_WrongTransactionId {
            get {
                return ResourceManager.GetString("FmError_WrongTransactionId", resourceCulture);
            }
        }

        internal static string FmError_WrongVat {
            get {
                return ResourceManager.GetString("FmError_WrongVat", resourceCulture);
            }
        }

        internal static string GetInfoDescription {
            get {
                return ResourceManager.GetString("GetInfoDescription", resourceCulture);
            }
        }

        internal static string GetInfoDetailLevelFormat {
            get {
                return ResourceManager.GetString("GetInfoDetailLevelFormat", resourceCulture);
            }
        }

        internal static string GetInfoDeviceNumberFormat {
            get {
                return ResourceManager.GetString("GetInfoDeviceNumberFormat", resourceCulture);
            }
        }

        internal static string GetInfoFirmwareVersionFormat {
            get {
                return ResourceManager.GetString("GetInfoFirmwareVersionFormat", resourceCulture);
            }
        }

        internal static string GetInfoLineDelimiter {
            get {
                return ResourceManager.GetString("GetInfoLineDelimiter", resourceCulture);
            }
        }

        internal static string GetInfoRegInFmAttemptsFormat {
            get {
                return ResourceManager.GetString("GetInfoRegInFmAttemptsFormat", resourceCulture);
            }
        }

        internal static string GetInfoRegOnServerAttemptsFormat {
            get {
                return ResourceManager.GetString("GetInfoRegOnServerAttemptsFormat", resourceCulture);
            }
        }

        internal static string GetInfoSerialNumberFormat {
            get {
                return ResourceManager.GetString("GetInfoSerialNumberFormat", resourceCulture);
            }
        }

        internal static string GetInfoSessionCloseDateTimeFormat {
            get {
                return ResourceManager.GetString("GetInfoSessionCloseDateTimeFormat", resourceCulture);
            }
        }

        internal static string GetInfoSessionNotFoundInStorage {
            get {
                return ResourceManager.GetString("GetInfoSessionNotFoundInStorage", resourceCulture);
            }
        }

        internal static string GetInfoSessionNumberFormat {
            get {
                return ResourceManager.GetString("GetInfoSessionNumberFormat", resourceCulture);
            }
        }

        internal static string GetInfoSessionOpenDateTimeFormat {
            get {
                return ResourceManager.GetString("GetInfoSessionOpenDateTimeFormat", resourceCulture);
            }
        }

        internal static string GetInfoSessionsCountFormat {
            get {
                return ResourceManager.GetString("GetInfoSessionsCountFormat", resourceCulture);
            }
        }

        internal static string GetInfoSessionStatusFormat {
            get {
                return ResourceManager.GetString("GetInfoSessionStatusFormat", resourceCulture);
            }
        }

        internal static string GetInfoSessionUploadStatusFormat {
            get {
                return ResourceManager.GetString("GetInfoSessionUploadStatusFormat", resourceCulture);
            }
        }

        internal static string GuestsPattern {
            get {
                return ResourceManager.GetString("GuestsPattern", resourceCulture);
            }
        }

        internal static string Increase {
            get {
                return ResourceManager.GetString("Increase", resourceCulture);
            }
        }

        internal static string Info_DeviceStartedState {
            get {
                return ResourceManager.GetString("Info_DeviceStartedState", resourceCulture);
            }
        }

        internal static string Info_DeviceStoppedState {
            get {
                return ResourceManager.GetString("Info_DeviceStoppedState", resourceCulture);
            }
        }

        internal static string InvalidPortNumberFormat {
            get {
                return ResourceManager.GetString("InvalidPortNumberFormat", resourceCulture);
            }
        }

        internal static string LineWidth {
            get {
                return ResourceManager.GetString("LineWidth", resourceCulture);
            }
        }

        internal static string NameColumnHeader {
            get {
                return ResourceManager.GetString("NameColumnHeader", resourceCulture);
            }
        }

        internal static string NoFfd {
            get {
                return ResourceManager.GetString("NoFfd", resourceCulture);
            }
        }

        internal static string OfdProtocolVersion {
            get {
                return ResourceManager.GetString("OfdProtocolVersion", resourceCulture);
            }
        }

        internal static string OrderPaymentReceipt {
            get {
                return ResourceManager.GetString("OrderPaymentReceipt", resourceCulture);
            }
        }

        internal static string PartialPayment {
            get {
                return ResourceManager.GetString("PartialPayment", resourceCulture);
            }
        }

        internal static string Prepayment {
            get {
                return ResourceManager.GetString("Prepayment", resourceCulture);
            }
        }

        internal static string ResultSum {
            get {
                return ResourceManager.GetString("ResultSum", resourceCulture);
            }
        }

        internal static string ResultSumWithoutNds {
            get {
                return ResourceManager.GetString("ResultSumWithoutNds", resourceCulture);
            }
        }

        internal static string ServerAddress {
            get {
                return ResourceManager.GetString("ServerAddress", resourceCulture);
            }
        }

        internal static string ServerError_BatchAndTransactionsDataDoesNotMatch {
            get {
                return ResourceManager.GetString("ServerError_BatchAndTransactionsDataDoesNotMatch", resourceCulture);
            }
        }

        internal static string ServerError_BatchIsNotClosed {
            get {
                return ResourceManager.GetString("ServerError_BatchIsNotClosed", resourceCulture);
            }
        }

        internal static string ServerError_CardResetProhibited {
            get {
                return ResourceManager.GetString("ServerError_CardResetProhibited", resourceCulture);
            }
        }

        internal static string ServerError_FiscalCardIsClosed {
            get {
                return ResourceManager.GetString("ServerError_FiscalCardIsClosed", resourceCulture);
            }
        }

        internal static string ServerError_OlderBatchesShouldBeClosed {
            get {
                return ResourceManager.GetString("ServerError_OlderBatchesShouldBeClosed", resourceCulture);
            }
        }

        internal static string ServerError_ParametersNotSet {
            get {
                return ResourceManager.GetString("ServerError_ParametersNotSet", resourceCulture);
            }
        }

        internal static string ServerError_SystemInternalError {
            get {
                return ResourceManager.GetString("ServerError_SystemInternalError", resourceCulture);
            }
        }

        internal static string ServerError_UnknownCommand {
            get {
                return ResourceManager.GetString("ServerError_UnknownCommand", resourceCulture);
            }
        }

        internal static string ServerError_UnknownFiscalCardId {
            get {
                return ResourceManager.GetString("ServerError_UnknownFiscalCardId", resourceCulture);
            }
        }

        internal static string ServerError_WrongSignature {
            get {
                return ResourceManager.GetString("ServerError_WrongSignature", resourceCulture);
            }
        }

        internal static string ServerPort {
            get {
                return ResourceManager.GetString("ServerPort", resourceCulture);
            }
        }

        internal static string SessionClosed {
            get {
                return ResourceManager.GetString("SessionClosed", resourceCulture);
            }
        }

        internal static string SessionNotOpened {
            get {
                return ResourceManager.GetString("SessionNotOpened", resourceCulture);
            }
        }

        internal static string SessionOpened {
            get {
                return ResourceManager.GetString("SessionOpened", resourceCulture);
            }
        }

        internal static string StatusNo {
            get {
                return ResourceManager.GetString("StatusNo", resourceCulture);
            }
        }

        internal static string StatusYes {
            get {
                return ResourceManager.GetString("StatusYes", resourceCulture);
            }
        }

        internal static string StornoCheque {
            get {
                return ResourceManager.GetString("StornoCheque", resourceCulture);
            }
        }

        internal static string TransactionBatchMode {
            get {
                return ResourceManager.GetString("TransactionBatchMode", resourceCulture);
            }
        }

        internal static string UzbekistanCashRegisterName {
            get {
                return ResourceManager.GetString("UzbekistanCashRegisterName", resourceCulture);
            }
        }

        internal static string UzFiscalModuleDalvobexName {
            get {
                return ResourceManager.GetString("UzFiscalModuleDalvobexName", resourceCulture);
            }
        }

        internal static string VatSum {
            get {
                return ResourceManager.GetString("VatSum", resourceCulture);
            }
        }

        internal static string WinSCardErrorFormat {
            get {
                return ResourceManager.GetString("WinSCardErrorFormat", resourceCulture);
            }
        }

        internal static string WinSCardErrorNotConnected {
            get {
                return ResourceManager.GetString("WinSCardErrorNotConnected", resourceCulture);
            }
        }

        internal static string WrongFmResponseFormat {
            get {
                return ResourceManager.GetString("WrongFmResponseFormat", resourceCulture);
            }
        }

        internal static string WrongServerResponse {
            get {
                return ResourceManager.GetString("WrongServerResponse", resourceCulture);
            }
        }
    }
}

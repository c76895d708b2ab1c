/*
 * Turns error codes into user-facing text taken from the plugin's resource strings. One table
 * covers errors reported by the fiscal module's instructions and the other covers errors returned
 * by the server. Both tables are built once by the static initializer and read by code. A code
 * with no entry makes the indexer throw KeyNotFoundException, while TryGetValue returns false for
 * it.
 */
using System.Collections.Generic;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers
{
	public static class ErrorCodes
	{
		/// <summary>
		/// Keyed by FmInstructionErrorCode, and the two Sw-prefixed codes at the end share this
		/// table with the Fm codes. Each key may appear only once, because the collection
		/// initializer calls Add. A repeated key would throw ArgumentException while the type
		/// initializes, and ErrorCodes would then fail with TypeInitializationException.
		/// </summary>
		public static readonly Dictionary<FmInstructionErrorCode, string> FmInstructionErrorMessages =
			new Dictionary<FmInstructionErrorCode, string> {
				{ FmInstructionErrorCode.FmWrongCounterNumber, PluginResources.FmError_WrongCounterNumber},
				{ FmInstructionErrorCode.FmWrongSignature, PluginResources.FmError_WrongSignature},
				{ FmInstructionErrorCode.FmWrongBatchId, PluginResources.FmError_WrongBatchId},
				{ FmInstructionErrorCode.FmWrongCardUid, PluginResources.FmError_WrongCardUid},
				{ FmInstructionErrorCode.FmBatchIsOpened, PluginResources.FmError_BatchIsOpened},
				{ FmInstructionErrorCode.FmCardIsNotInitialized, PluginResources.FmError_CardIsNotInitialized},
				{ FmInstructionErrorCode.FmBatchRegistrationRequired, PluginResources.FmError_BatchRegistrationRequired},
				{ FmInstructionErrorCode.FmMaxBatchLimitExceeded, PluginResources.FmError_MaxBatchLimitExceeded},
				{ FmInstructionErrorCode.FmSystemInternalError, PluginResources.FmError_SystemInternalError},
				{ FmInstructionErrorCode.FmWrongTransactionId, PluginResources.FmError_WrongTransactionId},
				{ FmInstructionErrorCode.FmWrongAmount, PluginResources.FmError_WrongAmount},
				{ FmInstructionErrorCode.FmWrongVat, PluginResources.FmError_WrongVat},
				{ FmInstructionErrorCode.FmGlobalCounterOverflow, PluginResources.FmError_GlobalCounterOverflow},
				{ FmInstructionErrorCode.FmMaxAmountInBatchExceeded, PluginResources.FmError_MaxAmountInBatchExceeded},
				{ FmInstructionErrorCode.FmMaxTransactionNumberExceeded, PluginResources.FmError_MaxTransactionNumberExceeded},
				{ FmInstructionErrorCode.FmWrongServerCommandCode, PluginResources.FmError_WrongServerCommandCode},
				{ FmInstructionErrorCode.FmCardIsNotActivated, PluginResources.FmError_CardIsNotActivated},
				{ FmInstructionErrorCode.SwCardIsNotDeactivated, PluginResources.FmError_SwCardIsNotDeactivated },
				{ FmInstructionErrorCode.SwNoOriginalReceipt, PluginResources.FmError_SwNoOriginalReceipt },
			};

		/// <summary>
		/// Unlike the instruction table, this field is not readonly, so the dictionary reference
		/// itself can be replaced at run time. Lookups see whichever instance the field holds at
		/// that moment. Messages come from the ServerError_ resources.
		/// </summary>
		public static Dictionary<ServerErrorCode, string> ServerErrorMessages =
			new Dictionary<ServerErrorCode, string>
			{
				{ ServerErrorCode.ServerUnknownCommand, PluginResources.ServerError_UnknownCommand },
				{ ServerErrorCode.ServerUnknownFiscalCardId, PluginResources.ServerError_UnknownFiscalCardId },
				{ ServerErrorCode.ServerFiscalCardIsClosed, PluginResources.ServerError_FiscalCardIsClosed },
				{ ServerErrorCode.ServerSystemInternalError, PluginResources.ServerError_SystemInternalError },
				{ ServerErrorCode.ServerWrongSignature, PluginResources.ServerError_WrongSignature },
				{ ServerErrorCode.ServerBatchIsNotClosed, PluginResources.ServerError_BatchIsNotClosed },
				{ ServerErrorCode.ServerOlderBatchesShouldBeClosed, PluginResources.ServerError_OlderBatchesShouldBeClosed },
				{ ServerErrorCode.ServerCardResetProhibited, PluginResources.ServerError_CardResetProhibited },
				{ ServerErrorCode.ServerParametersNotSet, PluginResources.ServerError_ParametersNotSet },
				{ ServerErrorCode.ServerBatchAndTransactionsDataDoesNotMatch, PluginResources.ServerError_BatchAndTransactionsDataDoesNotMatch },
			};
	}
}

/*
 * Builds DeviceException objects for three kinds of failure: smart-card (WinSCard) calls,
 * fiscal-module instruction codes and server return codes. Each public factory turns its code into
 * a localized message through a PluginResources format string. The instruction and server paths
 * look the code up in an ErrorCodes table and fall back to a message that shows only the code.
 */
using System.ComponentModel;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers;
using Brarovo.Front.Api.UzFiscalModuleDalvobex.Resources;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Drivers
{
    public static class Exceptions
    {
        public static DeviceException WinSCardException(string message)
        {
            return new DeviceException(message);
        }

        public static DeviceException WinSCardException(int errorCode)
        {
            return new DeviceException(GetWinSCardErrorMessage(errorCode));
        }

        private static string GetWinSCardErrorMessage(int errorCode)
        {
            // Win32Exception resolves the numeric code to the operating system's text for it, and
            // the format then places the raw code beside that text.
            var message = new Win32Exception(errorCode).Message;
            return string.Format(PluginResources.WinSCardErrorFormat, errorCode, message);
        }

        public static DeviceException ApduOperationException(FmInstructionErrorCode errorCode)
        {
            return new DeviceException(GetApduOperationErrorMessage(errorCode));
        }

        private static string GetApduOperationErrorMessage(FmInstructionErrorCode errorCode)
        {
            string message;
            // A code with no table entry still yields an exception, but its message carries only
            // the code.
            if (!ErrorCodes.FmInstructionErrorMessages.TryGetValue(errorCode, out message))
            {
                return string.Format(PluginResources.ErrorFmInstructionCodeFormat, errorCode);
            }
            return string.Format(PluginResources.ErrorFmInstructionMessageFormat, errorCode, message);
        }

        public static DeviceException ServerOperationException(ServerErrorCode errorCode)
        {
            return new DeviceException(GetServerErrorMessage(errorCode));
        }

        private static string GetServerErrorMessage(ServerErrorCode errorCode)
        {
            string message;
            // Same fallback as the instruction path: an unmapped server code is reported by its
            // value alone.
            if (!ErrorCodes.ServerErrorMessages.TryGetValue(errorCode, out message))
            {
                return string.Format(PluginResources.ErrorServerReturnCodeFormat, errorCode);
            }
            return string.Format(PluginResources.ErrorServerReturnMessageFormat, errorCode, message);
        }
    }
}

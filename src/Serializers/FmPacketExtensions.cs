/*
 * Returns the session with the highest Number from the module info, or the default when Sessions
 * is empty.
 */
using System.Linq;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Serializers
{
    public static class FmPacketExtensions
    {
        public static FmZReportData GetLastSession(this FmGetModuleInfoResponse moduleInfo)
        {
            return moduleInfo.Sessions.OrderByDescending(session => session.Number).FirstOrDefault();
        }
    }
}

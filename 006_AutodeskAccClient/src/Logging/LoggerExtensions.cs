/*
 * Adds a LogDebug overload keyed by RequestName. Each request kind logs under an EventId whose id
 * and name come from EventIdEnum. A null logger throws through Check.IsNotNull.
 */
using Autodesk.Extensions;
using Microsoft.Extensions.Logging;

namespace Autodesk.Acc.Client.Logging
{
    public static class LoggerExtensions
    {
        public static void LogDebug(this ILogger logger, RequestName requestName, string message, params object[] args)
        {
            Check.IsNotNull(logger, nameof(logger));
            logger.LogDebug(new EventId(EventIdEnum<RequestName>.GetId(requestName), EventIdEnum<RequestName>.GetName(requestName)), message, args);
        }
    }
}

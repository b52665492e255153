/*
 * Event-id attribute that fixes every id to AccClientId and supplies the string value that
 * FluentExtensions uses as request names.
 */
using Autodesk.Extensions;

namespace Autodesk.Acc.Client.Logging
{
    public class LoggingIdAttribute : EventIdAttribute
    {
        public static readonly int AccClientId = 842197603;

        public LoggingIdAttribute(string value) : base(AccClientId, value)
        {
        }
    }
}

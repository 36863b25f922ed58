/*
 * Callback signature for logging a message, whose severity defaults to Information when omitted.
 */
namespace Nodify.Calculator
{
    public delegate void LogMe(string message, logType logtype = logType.Information);
}

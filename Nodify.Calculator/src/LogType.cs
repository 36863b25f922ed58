/*
 * Severity levels for log messages, passed as the LogMe delegate's second argument.
 */
namespace Nodify.Calculator
{
  public enum logType
  {
    Information,
    Warning,
    Error,
  }
}

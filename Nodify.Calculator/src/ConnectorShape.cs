/*
 * Connector shapes; ConnectorData stores the chosen name as text, defaulting to Circle.
 */
using Nodify.Calculator.Models;

namespace Nodify.Calculator
{
  public enum ConnectorShape
  {
    Circle,
    Triangle,
    Square
  }
}

/*
 * Contract for an operation that computes one double from any number of operands.
 */
namespace Nodify.Calculator
{
  public interface IOperation
  {
    double Execute(params double[] operands);
  }
}

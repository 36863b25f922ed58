/*
 * Named operation categories; declaration order fixes each member's integer value, Normal being
 * zero.
 */
namespace Nodify.Calculator
{ 
  public enum OperationType
  {
    Normal,
    Expando,
    Expression,
    Calculator,
    Group,
    Graph,
    API,
    System
  }
}

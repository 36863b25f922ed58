/*
 * Named system operation codes; declaration order fixes each integer value, COPY being zero.
 */
namespace Nodify.Calculator
{
  public enum SystemOperations
  {
    COPY,
    IF,
    TAKE,
    BEGIN,
    END,
    DEBUG_AND_CREATE_MODEL,
    GET_SET,
    PARSEJSON,
    SPLIT,
    AUTH,
    FUNCTION,
    DEBUG
  }
}

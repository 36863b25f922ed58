/*
 * Pairs an operation description with the point where it should be created.
 */
using System.Windows;

namespace Nodify.Calculator;

public class CreateOperationInfoViewModel(OperationInfoViewModel info, Point location)
{
    public OperationInfoViewModel Info { get; } = info;
    public Point Location { get; } = location;
}

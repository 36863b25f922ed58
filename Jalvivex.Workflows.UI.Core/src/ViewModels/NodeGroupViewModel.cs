using Jalvivex.Workflows.Contracts;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

/// <summary>
/// A group node sized by GroupSize; its width and height are derived from that value.
/// </summary>
public class NodeGroupViewModel : NodeViewModelBase
{
	private System.Windows.Size _size;

	public System.Windows.Size GroupSize
	{
		get => _size;
		set
		{
			// Width and height notifications are raised because views bind to them, not to
			// GroupSize.
			SetField(ref _size, value);
			OnPropertyChanged(nameof(NodeWidth));
			OnPropertyChanged(nameof(NodeHeight));
		}
	}

	/// <summary>
	/// Excluded from JSON because the value is derived from GroupSize, which is serialized instead.
	/// </summary>
	[JsonIgnore]
	public override double NodeWidth
	{
		get => GroupSize.Width;
		set
		{
			// No-op: width is driven by GroupSize
		}
	}

	[JsonIgnore]
	public override double NodeHeight
	{
		get => GroupSize.Height;
		set
		{
			// No-op: height is driven by GroupSize
		}
	}

	protected override void SetupConnectors()
	{
		// Groups typically have no connectors; leave empty by design.
	}
}

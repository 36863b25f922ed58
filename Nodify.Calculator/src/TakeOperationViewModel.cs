using System;

namespace Nodify.Calculator;

/// <summary>Take-operation based node view model, providing information about indexes and randomness option.</summary>
public class TakeOperationViewModel : SystemOperationViewModel
{
    private int _nthIndex;
    private bool _isRandom;

    
    /// <summary>Index on which the source array should be taken.</summary>
    public int NthIndex
    {
        get => _nthIndex;
        set => SetProperty(ref _nthIndex, value);
    }

    /// <summary>Boolean that determines whether to take a random value or nth index value.</summary>
    public bool IsRandom
    {
        get => _isRandom;
        set
        {
            // Only switching random on resets the index to 0 and drops the nth connection;
            // switching it off does neither.
            if (SetProperty(ref _isRandom, value) && value)
            {
                NthIndex = 0;
                // Does nothing when no disconnect callback is assigned.
                DisconnectNthAction?.Invoke();
            }
        }
    }
    
    public ConnectorViewModel NthConnector { get; set; }
    
    public Action DisconnectNthAction { get; set; }
}

/*
 * Holds one edge of the node graph: the input and output connectors it joins, plus a node id
 * string for each end. Only the two connector properties raise change notifications through
 * SetProperty.
 */
using LiteDB;
using Newtonsoft.Json;

namespace Nodify.Calculator
{
    public class ConnectionViewModel : ObservableObject
    {
        private ConnectorViewModel _input = null;
        private ConnectorViewModel _output = null;
        private string _inputNodeId;
        private string _outputNodeId;

        public ConnectorViewModel Input
        {
            get => _input;
            set => SetProperty(ref _input, value);
        }

        public ConnectorViewModel Output
        {
            get => _output;
            set => SetProperty(ref _output, value);
        }

        /// <summary>
        /// This id and OutputNodeId are plain stored strings with no change notification, so a
        /// binding to them won't refresh if they are reassigned later.
        /// </summary>
        public string InputNodeId
        {
            get
            {
                return _inputNodeId;
            }
            set
            {
                _inputNodeId = value;
            }
        }

        public string OutputNodeId
        {
            get
            {
                return _outputNodeId;
            }
            set
            {
                _outputNodeId = value;
            }
        }
    }
}

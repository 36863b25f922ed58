/*
 * Models one connector on a node: its side, shape, color, declared data type and current numeric
 * value. Setting Value pushes the same number to each connector in ValueObservers, which the
 * calculator fills with the input end of each connection leaving this output, so values flow
 * downstream. The color is stored as a System.Drawing color and exposed to WPF as a brush built on
 * each read.
 */
using System.Collections.Generic;
using System.Drawing;
using LiteDB;
using Newtonsoft.Json;

namespace Nodify.Calculator
{
    public class ConnectorViewModel : ObservableObject
    {
        private string _title;
        private double _value;
        private ConnectorShape _shape;
        private bool _isConnected;
        private bool _isInput;
        private System.Windows.Point _anchor;
        private Color _color = System.Drawing.Color.DodgerBlue;
        /// <summary>
        /// The owning node is excluded from JSON and LiteDB serialization, so a deserialized
        /// connector has no owner until one is assigned.
        /// </summary>
        [JsonIgnore][BsonIgnore] private OperationViewModel _operation = null;

        /// <summary>
        /// The calculator adds the input connector here when a connection is added and removes it
        /// when that connection is removed; the list is not serialized.
        /// </summary>
        [JsonIgnore][BsonIgnore]public List<ConnectorViewModel> ValueObservers { get; } = new List<ConnectorViewModel>();
        private string _dataType = string.Empty;
        private bool _isCopyConnector;
        private bool _isTakeListConnector;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public double Value
        {
            get => _value;
            // Each observer receives the same number through its own Value setter, so it can
            // forward the number to any observers of its own.
            set => SetProperty(ref _value, value)
                .Then(() => ValueObservers.ForEach(o => o.Value = value));
        }

        public ConnectorShape Shape
        {
            get => _shape;
            set => SetProperty(ref _shape, value);
        }

        public bool IsConnected
        {
            get => _isConnected;
            set => SetProperty(ref _isConnected, value);
        }

        public bool IsInput
        {
            get => _isInput;
            set => SetProperty(ref _isInput, value);
        }

        public System.Windows.Point Anchor
        {
            get => _anchor;
            set => SetProperty(ref _anchor, value);
        }

        /// <summary>
        /// Write-only and raises no change notification, so the Color brush binding is not told to
        /// refresh by this setter alone; read the stored value through RawColor.
        /// </summary>
        public Color ConnectorColor
        {
            set { _color = value; }
        }

        public Color RawColor
        {
            get => _color;
        }

        /// <summary>
        /// Copies the alpha, red, green and blue bytes of the stored drawing color into a WPF color
        /// and wraps it in a new brush each time.
        /// </summary>
        public System.Windows.Media.Brush Color
        {
            get
            {
                System.Windows.Media.Color dummy = new System.Windows.Media.Color();
                dummy.A = _color.A;
                dummy.R = _color.R;
                dummy.G = _color.G;
                dummy.B = _color.B;

                return ColorToSolidBrushConverter.Convert(dummy);

            }
        }

        [JsonIgnore][BsonIgnore]
        public OperationViewModel Operation 
        {
            get => _operation;
            set => SetProperty(ref _operation,value);
        }

        // C# type name for dynamic type propagation via output nodes
        public string DataType
        {
            get => _dataType;
            set => SetProperty(ref _dataType, value);
        }

        public bool IsCopyConnector
        {
            get => _isCopyConnector;
            set => SetProperty(ref _isCopyConnector, value);
        }

        public bool IsTakeListConnector
        {
            get => _isTakeListConnector;
            set => SetProperty(ref _isTakeListConnector, value);
        }

        /// <summary>
        /// The lookup ignores case because the name is lowercased first, so "String" gives
        /// CornflowerBlue; null becomes empty and, like any unlisted name such as
        /// "List&lt;int&gt;", falls to LightGray.
        /// </summary>
        public static Color GetColorForType(string typeName)
        {
            return (typeName ?? "").ToLower() switch
            {
                "string"        => System.Drawing.Color.CornflowerBlue,
                "int"           => System.Drawing.Color.LightGreen,
                "double"        => System.Drawing.Color.Orange,
                "float"         => System.Drawing.Color.Gold,
                "bool"          => System.Drawing.Color.Tomato,
                "decimal"       => System.Drawing.Color.MediumOrchid,
                "long"          => System.Drawing.Color.YellowGreen,
                "datetime"      => System.Drawing.Color.DeepSkyBlue,
                "object"        => System.Drawing.Color.Silver,
                "list<object>"  => System.Drawing.Color.Plum,
                _               => System.Drawing.Color.LightGray
            };
        }
    }
}

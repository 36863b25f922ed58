/*
 * Base class for objects that report property changes and remember that one happened. Derived
 * setters call SetField, which stores a new value, marks the object dirty and raises
 * PropertyChanged. IsDirty is never cleared here; only a derived class can reset it through the
 * protected setter.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Jalvivex.Workflows.Contracts.Extensions
{
    /// <summary>
    /// The <see cref="ObservableObject"/> class implements the <see cref="INotifyPropertyChanged"/> interface.
    /// It contains a method named <see cref="SetField{T}(ref T,T,string)"/> that simplifies the
    /// process of raising the <see cref="PropertyChanged"/> event. It determines whether the value
    /// even needs to be updated, and then updates it and raises the event. This class doesn't do
    /// any thread synchronization though.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for IsDirty; the property is excluded from XML and JSON serialization and
        /// hidden from property browsing.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Indicates whether an object change has occurred. The default value is false.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        [JsonIgnore]
        public bool IsDirty
        {
            get => _isDirty;
            protected set
            {
                // Notifies only on a real transition, so a run of edits raises the IsDirty event
                // once, on the first change.
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnPropertyChanged(nameof(IsDirty));
                }
            }
        }

        /// <summary>
        /// Property change notification
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes the OnPropertyChanged
        /// </summary>
        /// <param name="propertyName">The property name</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Observable set/get
        /// </summary>
        /// <param name="field">The field to set</param>
        /// <param name="value">The value as <see cref="T"/></param>
        /// <param name="propertyName">The name of the property</param>
        /// <returns>True if the value has changed otherwise false </returns>
        /// <summary>
        /// The name the node-editor sample (002) sets its properties by; the same as SetField.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null) => SetField(ref field, value, propertyName);

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // An unchanged value returns false before IsDirty is touched, so reassigning the same
            // value does not dirty the object.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            // IsDirty is set before the property's own event fires, so a handler already sees the
            // object as dirty, and on the first edit listeners receive the IsDirty event first.
            IsDirty = true;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

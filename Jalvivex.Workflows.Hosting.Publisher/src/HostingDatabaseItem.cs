/*
 * Base class for items in a virtual file system tree. Each item has a name and a resource
 * identifier. Both properties go through SetField, which raises PropertyChanged only when the
 * stored value actually changes.
 */
using Jalvivex.Workflows.Contracts.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jalvivex.Workflows.Hosting.Publisher
{
    internal abstract class HostingDatabaseItem : IVirtualFileSystemItem, INotifyPropertyChanged
    {
        private string _name;

        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        private string _resourceIdentifier;

        public string ResourceIdentifier
        {
            get => _resourceIdentifier;
            set => SetField(ref _resourceIdentifier, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Assigning an equal value returns false and raises no event, so setting Name to its
            // current string notifies no listeners.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            // The event fires after the field is written, so handlers see the new value;
            // propertyName is filled in with the calling property's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

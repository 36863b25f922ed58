/*
 * A named, typed configuration entry whose value is always held as a string and read back through
 * parsers that fall back to a caller-supplied default. Value and IsEnabled raise PropertyChanged
 * only when they really change; the other settable properties raise no notification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Jalvivex.Workflows.Contracts.Services
{
    public class VirtualFileSystemOption : IVirtualFileSystemOption, INotifyPropertyChanged
    {
        private string _value;
        private bool _isEnabled = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public VirtualFileSystemOption(string key, string displayName, VirtualFileSystemOptionType type = VirtualFileSystemOptionType.Text)
        {
            // A blank or whitespace key also throws ArgumentNullException, not only null.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            Key = key;
            // A null display name falls back to the key.
            DisplayName = displayName ?? key;
            Type = type;
        }

        public string Key { get; }

        public string DisplayName { get; }

        public string Description { get; set; }

        public string Group { get; set; }

        public VirtualFileSystemOptionType Type { get; }

        public bool IsRequired { get; set; }

        public IReadOnlyList<string> Choices { get; set; } = Array.Empty<string>();

        public bool IsPersisted { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetField(ref _isEnabled, value);
        }

        public string Value
        {
            get => _value;
            set => SetField(ref _value, value);
        }

        public bool GetBoolean(bool defaultValue = false)
        {
            // bool.TryParse ignores case and surrounding whitespace, so "true" and " False "
            // parse; anything else, including null, yields defaultValue.
            return bool.TryParse(Value, out var parsed) ? parsed : defaultValue;
        }

        public int GetInt32(int defaultValue = 0)
        {
            // Parsed with the invariant culture, so "-12" gives -12 while "1,000" and "1.5" fail
            // and return defaultValue.
            return int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : defaultValue;
        }

        public TEnum GetEnum<TEnum>(TEnum defaultValue)
            where TEnum : struct
        {
            // Names match case-insensitively, blank or unparsable values return defaultValue, and
            // Enum.TryParse also accepts numeric strings.
            return string.IsNullOrWhiteSpace(Value) || !Enum.TryParse<TEnum>(Value, true, out var parsed)
                ? defaultValue
                : parsed;
        }

        public void Set(object value)
        {
            // Formats with the invariant culture so the typed getters read back what was stored:
            // true becomes "True" and 2.5 becomes "2.5" under any machine culture.
            Value = value switch
            {
                null => null,
                bool boolean => boolean ? bool.TrueString : bool.FalseString,
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // An equal value exits early, so reassigning the same value raises no PropertyChanged.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

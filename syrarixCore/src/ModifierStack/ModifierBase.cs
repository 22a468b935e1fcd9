using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using syrarix.Data;

namespace syrarix.Core.ModifierStack
{
    /// <summary>
    /// Base class for all geometry modifiers.
    /// Provides caching, dirty tracking, UI state signaling, and serialization.
    /// </summary>
    public abstract class ModifierBase : IModifier, INotifyPropertyChanged
    {
        private string _name;
        private bool _isEnabled = true;
        /// <summary>
        /// Starts dirty so the first Process call always executes.
        /// </summary>
        private bool _isDirty = true;
        private IStackDataState _cachedResult;
        private Guid _lastInputSignature = Guid.Empty;

        public BooleanBinding EnabledBinding { get; } = new BooleanBinding { Active = true };

        public ModifierBase()
        {
            // Keeps IsEnabled in step with the UI binding. The inequality check in IsEnabled stops
            // the two from echoing each other.
            EnabledBinding.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "Active")
                {
                    IsEnabled = EnabledBinding.Active;
                }
            };
        }

        /// <summary>
        /// Gets or sets the display name of the modifier.
        /// </summary>
        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        /// <summary>
        /// Gets or sets whether the modifier is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // SetField also marks the modifier dirty, so re-enabling recomputes even when the
                // input signature is unchanged.
                if (SetField(ref _isEnabled, value))
                {
                    if (EnabledBinding.Active != value)
                    {
                        EnabledBinding.Active = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the primary fallback view (color) for the modifier.
        /// </summary>
        public uint ViewColorArgb { get; set; }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Processes the input stack state, handling enabled status and dirty caching.
        /// </summary>
        /// <param name="input">Input state.</param>
        /// <returns>Result state.</returns>
        public IStackDataState Process(IStackDataState input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            // Bypass disabled modifiers
            if (!IsEnabled)
            {
                // A disabled modifier passes its input through untouched, so the result is the
                // same instance the caller supplied.
                return input;
            }

            // Check if cached result is valid
            if (!_isDirty && input.DataSignature == _lastInputSignature && _cachedResult != null)
            {
                return _cachedResult;
            }

            // Compute new result
            IStackDataState result = OnExecute(input);

            // Cache result and signatures
            _cachedResult = result;
            _lastInputSignature = input.DataSignature;
            _isDirty = false;

            return result;
        }

        /// <summary>
        /// Performs modifier-specific geometric execution.
        /// </summary>
        /// <param name="input">Input state.</param>
        /// <returns>A new or cloned result state.</returns>
        protected abstract IStackDataState OnExecute(IStackDataState input);

        /// <summary>
        /// Serializes the modifier-specific settings.
        /// </summary>
        /// <returns>JSON representation of settings state.</returns>
        public string SerializeState()
        {
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = false };
            // Serializes using the runtime type, so derived-class bindings and properties are
            // written, not just the base members.
            return System.Text.Json.JsonSerializer.Serialize(this, GetType(), options);
        }

        /// <summary>
        /// Restores settings from serialized JSON.
        /// </summary>
        /// <param name="state">JSON representation of modifier configuration.</param>
        public void RestoreState(string state)
        {
            if (string.IsNullOrEmpty(state))
            {
                return;
            }

            try
            {
                // Deserializes into a throwaway instance and copies values across. Existing
                // binding objects stay in place, so PropertyChanged subscriptions made in
                // constructors keep working.
                var loadedBase = System.Text.Json.JsonSerializer.Deserialize(state, this.GetType());
                if (loadedBase != null)
                {
                    foreach (var prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (!prop.CanRead) continue;
                        var val = prop.GetValue(loadedBase);
                        // Bindings are copied by value into the current instances and never
                        // replaced.
                        if (val is NumericalBinding loadedNum)
                        {
                            var currentNum = prop.GetValue(this) as NumericalBinding;
                            currentNum?.ReadAllValuesFromBinding(loadedNum);
                        }
                        else if (val is BooleanBinding loadedBool)
                        {
                            var currentBool = prop.GetValue(this) as BooleanBinding;
                            if (currentBool != null)
                            {
                                currentBool.Active = loadedBool.Active;
                            }
                        }
                        else if (prop.CanWrite)
                        {
                            // A plain writable property is overwritten even when the JSON left it
                            // at its default value.
                            prop.SetValue(this, val);
                        }
                    }
                    MarkDirty();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to restore state for {GetType().Name}: {ex.Message}");
            }
        }


        /// <summary>
        /// True until the next run recomputes; its change is announced as "IsDirty".
        /// </summary>
        [JsonIgnore]
        public bool IsDirty => _isDirty;

        /// <summary>
        /// Marks the modifier configuration as dirty, invalidating the cached result.
        /// </summary>
        protected void MarkDirty()
        {
            _isDirty = true;
            // Raises a change notification so that the owning stack reports the pipeline as
            // changed.
            OnPropertyChanged("IsDirty");
        }

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the property value and raises PropertyChanged if the value is different.
        /// Automatically marks the modifier as dirty.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            // Any property change invalidates the cache before listeners are notified.
            _isDirty = true;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}

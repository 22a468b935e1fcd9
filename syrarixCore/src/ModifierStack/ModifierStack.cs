using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using syrarix.Data.Interfaces;

namespace syrarix.Core.ModifierStack
{
    /// <summary>
    /// Ordered collection of geometry modifiers.
    /// </summary>
    public class ModifierStack : ObservableCollection<IModifier>, IModifierStack
    {
        /// <summary>
        /// Suppresses PipelineChanged during RestoreStack so listeners see one notification at the
        /// end instead of one per edit.
        /// </summary>
        private bool _isRestoring;

        public ModifierStack()
        {
            CollectionChanged += OnCollectionChanged;
        }

        /// <summary>
        /// Occurs when the stack structure or any modifier parameter changes.
        /// </summary>
        public event EventHandler PipelineChanged;

        private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                // Items are cast to INotifyPropertyChanged, so every modifier added must implement
                // it or the cast throws.
                foreach (INotifyPropertyChanged item in e.NewItems)
                {
                    item.PropertyChanged += OnItemPropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (INotifyPropertyChanged item in e.OldItems)
                {
                    item.PropertyChanged -= OnItemPropertyChanged;
                }
            }
            // Structural changes such as add, remove, move and replace all count as pipeline
            // changes.
            RaisePipelineChanged();
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePipelineChanged();
        }

        private void RaisePipelineChanged()
        {
            if (!_isRestoring)
            {
                PipelineChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public class ModifierDto
        {
            public string TypeName { get; set; }
            public string StateJson { get; set; }
        }

        /// <summary>
        /// Executes the entire stack chain on a source input state.
        /// The collection is displayed top-to-bottom. The underlying source input factory is Index 0.
        /// Evaluation starts bottom-to-top: Index 0 (source input) is evaluated last to retrieve the result.
        /// </summary>
        /// <param name="source">Source mesh state.</param>
        /// <returns>Resulting mesh state after all enabled modifiers.</returns>
        public IStackDataState Execute(IStackDataState source)
        {
            IStackDataState current = source;
            // Runs from the last index down to 0, so the item at index 0 is applied last and
            // produces the final result.
            for (int i = this.Count - 1; i >= 0; i--)
            {
                current = this[i].Process(current);
            }
            return current;
        }

        /// <summary>
        /// Serializes the entire stack structure to JSON.
        /// </summary>
        public string SerializeStack()
        {
            // Stores the assembly-qualified type name so RestoreStack can resolve and instantiate
            // each modifier.
            var dtos = this.Select(m => new ModifierDto
            {
                TypeName = m.GetType().AssemblyQualifiedName,
                StateJson = m.SerializeState()
            }).ToList();

            return JsonSerializer.Serialize(dtos);
        }

        /// <summary>
        /// Restores the stack structure from JSON.
        /// </summary>
        public void RestoreStack(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            // Set before any collection edits and cleared in finally, so an exception cannot leave
            // notifications suppressed.
            _isRestoring = true;
            try
            {
                var dtos = JsonSerializer.Deserialize<List<ModifierDto>>(json);
                if (dtos != null)
                {
                    for (int i = 0; i < dtos.Count; i++)
                    {
                        var dto = dtos[i];
                        // A skipped entry leaves the current item at that index in place while
                        // indices keep advancing.
                        if (string.IsNullOrEmpty(dto.TypeName))
                        {
                            continue;
                        }

                        var type = Type.GetType(dto.TypeName);
                        if (type == null)
                        {
                            continue;
                        }

                        // Activator needs a concrete type with a public parameterless constructor.
                        if (type.IsAbstract || !typeof(IModifier).IsAssignableFrom(type))
                        {
                            continue;
                        }

                        // Try to keep existing modifier instances to preserve view states and cached grids
                        if (i < this.Count && this[i].GetType() == type)
                        {
                            if (dto.StateJson != null)
                            {
                                this[i].RestoreState(dto.StateJson);
                            }
                        }
                        else
                        {
                            // Check if it exists later in the collection to perform a Move rather than recreation
                            int existingIndex = -1;
                            // Only items after i are searched, so items already placed at earlier
                            // indices are never taken again.
                            for (int j = i + 1; j < this.Count; j++)
                            {
                                if (this[j].GetType() == type)
                                {
                                    existingIndex = j;
                                    break;
                                }
                            }

                            if (existingIndex != -1)
                            {
                                Move(existingIndex, i);
                                if (dto.StateJson != null)
                                {
                                    this[i].RestoreState(dto.StateJson);
                                }
                            }
                            else
                            {
                                // Create new instance
                                var instance = (IModifier)Activator.CreateInstance(type);
                                if (instance != null)
                                {
                                    if (dto.StateJson != null)
                                    {
                                        instance.RestoreState(dto.StateJson);
                                    }

                                    if (i < this.Count)
                                    {
                                        // Replacing drops the old item from the collection without
                                        // disposing it.
                                        this[i] = instance;
                                    }
                                    else
                                    {
                                        this.Add(instance);
                                    }
                                }
                            }
                        }
                    }

                    // Remove trailing leftover modifiers
                    while (this.Count > dtos.Count)
                    {
                        this.RemoveAt(this.Count - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to restore modifier stack: {ex.Message}");
            }
            finally
            {
                _isRestoring = false;
                // Always raises a single pipeline notification, even after a failure or a no-op
                // restore.
                RaisePipelineChanged();
            }
        }
    

        /// <summary>
        /// Runs the modifiers evaluated before <paramref name="modifier"/> (those below it in the
        /// list) on the source, giving the input that modifier sees.
        /// </summary>
        public IStackDataState ExecuteBefore(IModifier modifier, IStackDataState source)
        {
            int index = IndexOf(modifier);
            IStackDataState current = source;
            for (int i = this.Count - 1; i > index; i--)
            {
                current = this[i].Process(current);
            }
            return current;
        }

        /// <summary>
        /// Runs the modifiers evaluated after <paramref name="modifier"/> (those above it) on the
        /// given state, giving the stack's final result.
        /// </summary>
        public IStackDataState ExecuteAfter(IModifier modifier, IStackDataState state)
        {
            IStackDataState current = state;
            for (int i = IndexOf(modifier) - 1; i >= 0; i--)
            {
                current = this[i].Process(current);
            }
            return current;
        }

        /// <summary>
        /// Replaces every modifier with the given ones, raising PipelineChanged once.
        /// </summary>
        public void ReplaceAll(IEnumerable<IModifier> modifiers)
        {
            _isRestoring = true;
            try
            {
                // Removed one by one, since a Reset carries no old items to unsubscribe.
                while (Count > 0)
                {
                    RemoveAt(Count - 1);
                }
                foreach (var modifier in modifiers)
                {
                    Add(modifier);
                }
            }
            finally
            {
                _isRestoring = false;
                RaisePipelineChanged();
            }
        }
    }
}

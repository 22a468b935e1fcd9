using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.FileIO;

namespace syrarix.Data
{
    /// <summary>
    /// Base class for classes that need automatic serialization of Binding properties
    /// </summary>
    public abstract class SerializableBindings : IBinarySerializable
    {
        /// <summary>
        /// Writes all [Persistable] decorated properties to binary archive
        /// </summary>
        public void Write(BinaryArchiveWriter archive)
        {
            // Allow derived classes to prepare for serialization if needed
            PrepareForSerialization();
            
            // The sorted list fixes the write order, so records come out in the same order every
            // time.
            var persistableProperties = GetSerializableProperties();
            // The record count is read back first and controls how many name/JSON pairs are
            // consumed.
            archive.WriteInt(persistableProperties.Count);
            
            foreach (var property in persistableProperties)
            {
                // Write property name for version compatibility
                archive.WriteString(property.Name);
                
                // Get the binding and serialize it
                var binding = property.GetValue(this);
                // Each record is a property name string followed by one JSON string, and Read
                // relies on this two-string layout.
                archive.WriteJson(binding);
            }
        }
        
        /// <summary>
        /// Reads [Persistable] decorated properties from binary archive
        /// </summary>
        public void Read(BinaryArchiveReader archive)
        {
            // A count of zero reads nothing but still runs InitializeEventHandlers.
            int count = archive.ReadInt();
            
            for (int i = 0; i < count; i++)
            {
                // Any failure ends the loop with the archive left partway through a record, so the
                // remaining records are dropped.
                try
                {
                    string propertyName = archive.ReadString();
                    var property = GetType().GetProperty(propertyName, 
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    
                    // Both strings of a record must be consumed even when the property is skipped,
                    // or the next name read would land on JSON.
                    if (property != null && property.GetCustomAttribute<PersistableAttribute>() != null)
                    {
                        // Deserialize the JSON object
                        var deserializedObj = typeof(BinaryArchiveExtensions)
                            .GetMethod(nameof(BinaryArchiveExtensions.ReadJson))
                            .MakeGenericMethod(property.PropertyType)
                            .Invoke(null, new object[] { archive });
                        
                        // Known binding types are updated in place, which keeps the existing
                        // instances and anything already referring to them.
                        var currentBinding = property.GetValue(this);
                        
                        // Update current binding with data from deserialized binding
                        bool updated = false;
                        
                        if (currentBinding is BooleanBinding boolBinding && deserializedObj is BooleanBinding deserializedBool)
                        {
                            boolBinding.Active = deserializedBool.Active;
                            updated = true;
                        }
                        else if (currentBinding is NumericalBinding numBinding && deserializedObj is NumericalBinding deserializedNum)
                        {
                            numBinding.ReadAllValuesFromBinding(deserializedNum);
                            updated = true;
                        }
                        else if (currentBinding is ColorBinding colorBinding && deserializedObj is ColorBinding deserializedColor)
                        {
                            colorBinding.ReadAllValuesFromBinding(deserializedColor);
                            updated = true;
                        }
                        else if (currentBinding is GradientBinding gradBinding && deserializedObj is GradientBinding deserializedGrad)
                        {
                            gradBinding.ReadAllValuesFromBinding(deserializedGrad);
                            updated = true;
                        }
                        
                        // Fallback for other types: direct replacement
                        if (!updated && property.CanWrite)
                        {
                            // Other types, and bindings whose stored type does not match, replace
                            // the property value outright, and this can set null.
                            property.SetValue(this, deserializedObj);
                        }
                    }
                    else
                    {
                        // Skip unknown property
                        archive.ReadString(); // Read and discard JSON
                    }
                }
                catch (Exception)
                {
                    // If we hit any error, stop reading
                    break;
                }
            }
            
            // Initialize event handlers after deserialization
            InitializeEventHandlers();
        }
        
        /// <summary>
        /// Override this method to prepare the object for serialization
        /// </summary>
        protected virtual void PrepareForSerialization()
        {
            // Default implementation does nothing
        }
        
        /// <summary>
        /// Gets all properties marked with [Persistable] attribute
        /// </summary>
        protected List<PropertyInfo> GetSerializableProperties()
        {
            // Sorting by name makes the order independent of reflection order, which is not
            // guaranteed to be stable.
            return GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(p => p.GetCustomAttribute<PersistableAttribute>() != null)
                .OrderBy(p => p.Name) // CRITICAL: Sort alphabetically for consistent serialization order
                .ToList();
        }
        
        /// <summary>
        /// Override this method to initialize event handlers after deserialization
        /// </summary>
        protected virtual void InitializeEventHandlers()
        {
            // Default implementation does nothing
            // Derived classes should override this method to handle event subscription
        }
    }
}

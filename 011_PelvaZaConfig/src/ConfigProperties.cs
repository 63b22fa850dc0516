using Braretro.Common.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace PelvaZa.Config
{
    /// <summary>
    /// This class manages the generic data of a configuartion's configuration item (hence the ""SETTINGS"" node).
    /// It allows calling classes to specify a property queue which is persisted when the configuration is saved and loaded.
    /// </summary>
    class ConfigProperties : IEnumerable<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer, so "Name" and "name" are separate
        /// properties, and a null name throws ArgumentNullException.
        /// </summary>
        private Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>
        /// Gets the count of items in the properties collection.
        /// </summary>
        public int Count
        {
            get { return _properties.Count; }
        }

        /// <summary>
        /// Adds a property to the collection, or, if the property name already exists, updates the value of the property name.
        /// </summary>
        /// <param name="name">The name of the property.</param>
        /// <param name="value">The value of the property.</param>
        public void AddProperty(string name, string value)
        {
            // A duplicate name is not an error: the last value wins, and the old one is only
            // traced.
            if (_properties.ContainsKey(name))
            {
                Trace.WriteLine(string.Format("Property collection already contains property '{0}'. Old value is '{1}', new value is '{2}'.", name, _properties[name], value));
            }

            _properties[name] = value;
        }

        /// <summary>
        /// Returns the value of the property name if found, otherwise returns null.
        /// </summary>
        /// <param name="name">The name of the item to return.</param>
        /// <returns>The value of the property name or <c>null</c>.</returns>
        public string GetProperty(string name)
        {
            string value;
            // A stored null value also returns null, so callers cannot tell it apart from a
            // missing property.
            if (_properties.TryGetValue(name, out value))
            {
                return value;
            }

            // The property was not found in the collection
            return null;
        }

        /// <summary>
        /// Returns the specified property parsed as a Boolean
        /// </summary>
        /// <param name="name">The name of the item to parse to Boolean.</param>
        /// <returns>The value of the property if found and can be parsed into a Boolean, otherwise, null.</returns>
        public Boolean? GetBoolProperty(string name)
        {
            var strValue = GetProperty(name);
            if (strValue == null)
            {
                // The property was not found in the collection
                return null;
            }

            var value = new Boolean();
            // Parsing ignores case, so "True" and "false" both parse, while "1" or "yes" give null
            // like a missing property.
            if (Boolean.TryParse(strValue, out value))
            {
                // The property was found and it could be parsed as a Boolean
                return value;
            }

            // The property was found but it could not be parsed as a Boolean
            return null;
        }
        #region IEnumerable<KeyValuePair<string, string>> Members

        /// <summary>
        /// Returns a collection to enumerate this instance.
        /// </summary>
        /// <returns>Returns the enumerated property collection.</returns>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            // Changing the collection while it is being enumerated makes the enumerator throw
            // InvalidOperationException.
            return _properties.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns a collection to enumerate this instance.
        /// </summary>
        /// <returns>Returns the enumerated property collection.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _properties.GetEnumerator();
        }

        #endregion
    }
}

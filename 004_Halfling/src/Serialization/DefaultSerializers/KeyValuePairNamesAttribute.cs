using System;

namespace Halfling.Serialization.DefaultSerializers
{
    /// <summary>
    /// The names under which the key and the value of each entry of a dictionary member are
    /// written, instead of "Key" and "Value".
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class KeyValuePairNamesAttribute : Attribute
    {
        public KeyValuePairNamesAttribute()
        {
        }

        public KeyValuePairNamesAttribute(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; } = "Key";

        public string Value { get; set; } = "Value";
    }
}

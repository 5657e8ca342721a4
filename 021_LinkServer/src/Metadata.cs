/*
 * Keeps named values in a string-keyed dictionary. Setting an existing key replaces its value, and
 * reading a missing key returns null, so an absent key and a stored null look the same.
 */
using System.Collections.Generic;

namespace LinkServer
{
    public class Metadata
    {
        private Dictionary<string, object> metadata;
        public Metadata()
        {
            metadata = new Dictionary<string, object>();
        }

        public void SetMetadata(string key, object value)
        {
            if (metadata.ContainsKey(key))
            {
                metadata.Remove(key);
            }

            metadata.Add(key, value);
        }

        public object GetMetadata(string key)
        {
            if (metadata.ContainsKey(key))
            {
                return metadata[key];
            }

            return null;
        }
    }
}

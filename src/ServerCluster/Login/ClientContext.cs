/*
 * Serializable, so it crosses the remoting channel by value: a message for the user plus values by
 * key, such as working URL and user id. An unset key reads back as null, and setting a key twice
 * keeps the last value.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.Client.Framework.Default.Types;

namespace PELDEBEX.ServerCluster.Login
{
    [Serializable]
    public class ClientContext
    {
        private readonly Dictionary<ContextStringKey, object> contexts = new Dictionary<ContextStringKey, object>();
        private readonly Dictionary<string, string> profiles = new Dictionary<string, string>();

        public string Message { get; set; }

        public object GetContext(ContextStringKey key) => contexts.TryGetValue(key, out var value) ? value : null;

        public void SetContext(ContextStringKey key, object value)
        {
            contexts[key] = value;
        }

        public void AddProfile(string key, string value)
        {
            profiles[key] = value;
        }
    }
}

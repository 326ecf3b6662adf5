/*
 * Serializable bag of login fields keyed by ServerConst names. It wraps the caller's dictionary
 * without copying it. A missing key reads as null.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Login
{
    [Serializable]
    public class ClientCredential
    {
        private readonly Dictionary<string, string> credentials;

        public ClientCredential(Dictionary<string, string> credentials)
        {
            this.credentials = credentials;
        }

        public string UserName => GetCredential(ServerConst.UserName);

        public string GetCredential(string key) => credentials.TryGetValue(key, out var value) ? value : null;

        public void SetCredential(string key, string value)
        {
            credentials[key] = value;
        }
    }
}

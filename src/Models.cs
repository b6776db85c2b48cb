/*
 * Plain data types. AppData is the persisted state: the provider list, the name of the active
 * provider, the RustDesk path and the theme. Each Provider pairs a name with an encoded config
 * string that is decoded into a ServerConfig, and ApplyResult reports an apply.
 */
using System.Collections.Generic;

namespace RDCM
{
    public class Provider
    {
        public string Name = "";
        public string ConfigString = "";
    }

    /// <summary>
    /// Everything the program keeps between runs; Storage reads and writes it as providers.txt.
    /// </summary>
    public class AppData
    {
        public string Theme = "dark";
        /// <summary>
        /// Holds a provider name, matched against Provider.Name.
        /// </summary>
        public string Active = "";
        public string ExePath = "";
        public List<Provider> Providers = new List<Provider>();
    }

    public class ServerConfig
    {
        public string Host = "";
        public string Relay = "";
        public string Api = "";
        public string Key = "";
    }

    public class ApplyResult
    {
        public bool Success;
        public string Message;
        public bool NeedsHelper;
        public ApplyResult(bool success, string message) { Success = success; Message = message; }
    }
}

namespace RDCM
{
    /// <summary>
    /// A stored provider entry. Its name is unique in the list and works as its key.
    /// </summary>
    public class Provider
    {
        public string Name = "";
        public string ConfigString = "";
    }

    public class ServerConfig
    {
        public string Host = "";
        public string Relay = "";
        public string Api = "";
        public string Key = "";
    }

    /// <summary>
    /// Outcome of one apply. Its Message is shown directly in the status bar.
    /// </summary>
    public class ApplyResult
    {
        public bool Success;
        public string Message;
        public bool NeedsHelper;
        public ApplyResult(bool success, string message) { Success = success; Message = message; }
    }
}

namespace uSync.Publisher.Configuration
{
    /// <summary>
    ///  A server that is allowed to send items to the current server.
    /// </summary>
    public class uSyncAllowedServer
    {
        /// <summary>
        /// Display name of the server.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        ///  Icon of the server.
        /// </summary>
        public string Icon { get; set; } = "icon-bug";

        /// <summary>
        /// Unique alias for the server.
        /// </summary>
        public string Alias { get; set; } = string.Empty;

        /// <summary>
        /// Is PUSH allowed for this server.
        /// </summary>
        public bool Push {get;set;}
    
        /// <summary>
        /// Is PULL allowed for this server.
        /// </summary>
        public bool Pull { get;set;}
    }
}

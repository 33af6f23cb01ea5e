using System;

namespace AlmeVio
{
    /// <summary>
    /// Model class,holds variables needed to work with program
    /// </summary>
    public class Model
    {
        /// <summary>
        /// Every setting starts as an empty string, never null, until assigned.
        /// </summary>
        public string OSType { get { return osType; } set { osType = value; } }

        public string AppMode { get { return appMode; } set { appMode = value; } }

        public string LaunchMode { get { return launchMode; } set { launchMode = value; } }

        public string SystemMode { get { return systemMode; } set { systemMode = value; } }

        public string ConnectionId { get { return connId; } set { connId = value;} }

        // OS types Ex: 64bit or 32bit
        private string osType = String.Empty;

        private string appMode = String.Empty;

        private string launchMode = String.Empty;

        private string systemMode = String.Empty;

        private string connId = String.Empty;
    }
}

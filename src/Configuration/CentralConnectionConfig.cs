using UnityEngine;

namespace Thrift.Configuration {
    /// <summary>
    /// Holds the single default hub configuration as a static field.
    /// </summary>
    public class CentralConnectionConfig {
        /// <summary>
        /// Shared static default read by every caller; since the field is public and not readonly,
        /// reassigning it changes the settings for all later readers. Arguments are positional, so
        /// their order must match the constructor's parameter order.
        /// </summary>
        public static CentralHubConfig config = new CentralHubConfig(
            false,                          ///< Don't automatically start local processing hub       
            "MixCast",                      ///< Local server hash
            "NEVER_USED_NAMED_PIPE_ADDRESS",             ///< Port number for local sockets/named pipe
            ServerPriority.Normal,
            ServerType.Simple,              ///< Type of local server to start
            TransportType.NamedPipe,        ///< Type of transport for local server to use
            ProtocolType.Binary,            ///< Protocol for local server to use
            3000,                           ///< Max size of a single local message
            5000                            ///< Internal receive buffer size
            );
    }
}

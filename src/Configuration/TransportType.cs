/*
 * Names the transports a hub config can request; the shared config picks NamedPipe.
 */
using UnityEngine;

namespace Thrift.Configuration
{
    public enum TransportType
    {
        NamedPipe,
        Socket,
    }
}

/*
 * Lists the protocols a hub config can request; the shared static config passes Binary.
 */
using UnityEngine;

namespace Thrift.Configuration
{
    public enum ProtocolType
    {
        Binary,
        JSON,
    }
}

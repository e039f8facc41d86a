/*
 * Ranks server priorities in ascending order, Lowest through Highest; the shared config passes
 * Normal.
 */
using UnityEngine;

namespace Thrift.Configuration
{
    public enum ServerPriority
    {
        Lowest,
        Low,
        Normal,
        High,
        Highest,
    }
}

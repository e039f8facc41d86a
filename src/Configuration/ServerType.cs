/*
 * Names the server kinds a hub config can request; the shared config uses Simple.
 */
using UnityEngine;

namespace Thrift.Configuration
{
    public enum ServerType
    {
        Simple,
        Threaded,
        ThreadPool,
    }
}

/*
 * Marker property attribute with no members of its own.
 */
using UnityEngine;

namespace Thrift.Extension
{
	public class ReadOnlyAttribute : PropertyAttribute
	{
	}
}

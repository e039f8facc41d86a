/*
 * Names the ways types can be grouped; None is the enum's default zero value.
 */
namespace Thrift.Extension
{
    public enum TypeGrouping
    {
        None,
        Namespace,
        NamespaceFlat,
        ComponentMenu
    }
}

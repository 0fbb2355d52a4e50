// Replacement of the maker's mjUtility, written for this project: the namespaces that using directives name.
// A namespace exists for the compiler only through a type in it.

namespace mjUtility
{
    internal static class NamespaceMarker
    {
    }
}

namespace mjUtility.LOG
{
    internal static class NamespaceMarker
    {
    }
}

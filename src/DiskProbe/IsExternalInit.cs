namespace System.Runtime.CompilerServices
{
    // Lets the compiler emit `init` accessors on .NET Framework, which does not ship this type.
    internal static class IsExternalInit { }
}

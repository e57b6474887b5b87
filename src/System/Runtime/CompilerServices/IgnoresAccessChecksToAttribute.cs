/*
 * Declares the assembly-level attribute the .NET runtime reads to skip access checks against each
 * named assembly.
 */
namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : System.Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { _ = assemblyName; }
    }
}

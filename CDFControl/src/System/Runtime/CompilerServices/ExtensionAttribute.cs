/*
 * Declares the attribute C# compilers place on extension methods, classes and assemblies.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly
        | AttributeTargets.Class
        | AttributeTargets.Method)]
    public sealed class ExtensionAttribute : Attribute
    {
    }
}

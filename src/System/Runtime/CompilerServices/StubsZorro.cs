/*
 * Declares attribute types that the C# compiler and runtime look up by namespace and name, so that
 * language features which depend on them can be used when the target framework lacks them. Each
 * type is either an empty marker or holds one value taken from its constructor or properties, and
 * none contains behaviour.
 */
namespace System.Runtime.CompilerServices {
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;

    // This file contains a handful of attribute types that are not included in .NETStandard.
    // By defining them here we can safely suppress the relevant compiler errors.

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute {
        /// <summary>
        /// Holds the ref safety rules version passed to the constructor, so readers of the module's
        /// metadata can see which rules it was built under.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int a) {
            this.Version = a;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute {
        /// <summary>
        /// The name is not stored because the runtime reads the argument from metadata;
        /// AllowMultiple lets one attribute be applied per assembly whose non-public members should
        /// be reachable.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName) {}
    }
}

namespace Microsoft.CodeAnalysis {
    /// <summary>
    /// Empty marker that flags a type as embedded in this assembly.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

namespace System.Diagnostics.CodeAnalysis
{
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class ConstantExpectedAttribute : Attribute
    {
        /// <summary>
        /// Typed object so one attribute can carry bounds of any constant type, such as int or
        /// byte.
        /// </summary>
        public object? Min { get; set; }
        public object? Max { get; set; }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [System.AttributeUsage(System.AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    internal sealed class SetsRequiredMembersAttribute : System.Attribute
    {
    }
    
    [System.AttributeUsage(System.AttributeTargets.Method | System.AttributeTargets.Property | System.AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class UnscopedRefAttribute : System.Attribute { }
}

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class InterpolatedStringHandlerAttribute : System.Attribute
    {
    }

    [System.AttributeUsage(System.AttributeTargets.Parameter, Inherited = false)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class RequiresLocationAttribute : System.Attribute
    {
    }
    
    /// <summary>
    /// Marks a static method to run when the module is first initialized.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ModuleInitializerAttribute : System.Attribute
    {
    }

    [System.AttributeUsage(System.AttributeTargets.Constructor | System.AttributeTargets.Method | System.AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class OverloadResolutionPriorityAttribute : System.Attribute
    {
        public OverloadResolutionPriorityAttribute(int priority)
        {
            // Among otherwise equal overload candidates, a higher priority is preferred; members
            // without the attribute count as priority zero.
            Priority = priority;
        }

        public int Priority { get; }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Allowed on types as well as fields and properties, so both a type that declares required
    /// members and each such member can be flagged.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property | System.AttributeTargets.Class | System.AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class RequiredMemberAttribute : System.Attribute
    {
    }
}

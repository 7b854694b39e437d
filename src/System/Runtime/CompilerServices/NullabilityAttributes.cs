/*
 * Defines two internal, sealed attributes that record nullability as bytes: one keeps a byte
 * array, the other a single byte. Each is set only by its constructor into a readonly field, and
 * neither allows multiple uses or is inherited.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single byte is wrapped into a one-element array, so NullableFlags is always an array
        /// for this constructor.
        /// </summary>
        public NullableAttribute(byte b) => NullableFlags = new[] {b};
        public NullableAttribute(byte[] b) => this.NullableFlags = b;
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte b) => Flag = b;
    }
}

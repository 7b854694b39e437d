namespace ModbusTool.Properties
{
    /// <summary>
    /// Indicates the condition parameter of the assertion method. The method itself should be
    /// marked by <see cref="AssertionMethodAttribute"/> attribute. The mandatory argument of
    /// the attribute is the assertion type.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// Indicates that the marked parameter should be evaluated to true.
        /// </summary>
        IS_TRUE = 0,

        /// <summary>
        /// Indicates that the marked parameter should be evaluated to false.
        /// </summary>
        IS_FALSE = 1,

        /// <summary>
        /// Indicates that the marked parameter should be evaluated to null value.
        /// </summary>
        IS_NULL = 2,

        /// <summary>
        /// Indicates that the marked parameter should be evaluated to not null value.
        /// </summary>
        IS_NOT_NULL = 3,
    }

    /// <summary>
    /// Specifies how a method accesses the content of a collection.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// Method does not use or modify content of the collection.
        /// </summary>
        None = 0,

        /// <summary>
        /// Method only reads content of the collection but does not modify it.
        /// </summary>
        Read = 1,

        /// <summary>
        /// Method can change content of the collection but does not add new elements.
        /// </summary>
        ModifyExistingContent = 2,

        /// <summary>
        /// Method can add new elements to the collection.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4,
    }

    /// <summary>
    /// Specifies the details of implicitly used symbol when it is marked
    /// with <see cref="MeansImplicitUseAttribute"/>.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Combines Access, Assign and InstantiatedWithFixedConstructorSignature: 1 | 2 | 4 = 7. C#
        /// allows an enum member to refer to members declared after it.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>
        /// Only entity marked with attribute considered used.
        /// </summary>
        Access = 1,

        /// <summary>
        /// Indicates implicit assignment to a member.
        /// </summary>
        Assign = 2,

        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Indicates implicit instantiation of a type.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }

    /// <summary>
    /// Specifies what is considered to be used implicitly when marked
    /// with <see cref="MeansImplicitUseAttribute"/>.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default has the same value as Itself (1). WithMembers below is 1 | 2 = 3.
        /// </summary>
        Default = Itself,

        /// <summary>
        /// Only the entity marked with the attribute is considered used.
        /// </summary>
        Itself = 1,

        /// <summary>
        /// Members of entity marked with attribute are considered used.
        /// </summary>
        Members = 2,

        /// <summary>
        /// Entity marked with attribute and all its members considered used.
        /// </summary>
        WithMembers = Itself | Members,
    }
}

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Empty and internal; it adds no behaviour of its own.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

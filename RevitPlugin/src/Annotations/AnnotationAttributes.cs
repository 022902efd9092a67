using System;

namespace RevitPlugin.Annotations
{
    /// <summary>
    /// CollectionAccessType
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Read
        /// </summary>
        Read = 1,
        /// <summary>
        /// Read is 1 and ModifyExistingContent is 2, so flag values can be combined.
        /// </summary>
        ModifyExistingContent = 2,
        /// <summary>
        /// UpdatedContent is 6, which is the 2 bit of ModifyExistingContent plus the 4 bit, so it
        /// always includes ModifyExistingContent.
        /// </summary>
        UpdatedContent = 6
    }

    /// <summary>
    /// AssertionConditionType
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// IsTrue
        /// </summary>
        IS_TRUE = 0,

        /// <summary>
        /// IsFalse
        /// </summary>
        IS_FALSE = 1,
        /// <summary>
        /// The null checks follow the true and false checks and take the next values.
        /// </summary>
        IS_NULL = 2,
        IS_NOT_NULL = 3
    }
    /// <summary>
    /// Usage kind for members of various entities
    /// </summary>
    /// <remarks>
    /// You can use this attribute when writing an implicitly invoked code
    /// </remarks>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Default combines Access 1, Assign 2 and InstantiatedWithFixedConstructorSignature 4,
        /// giving 7. A member can refer to constants declared after it.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>
        /// Entity marked with this attribute is accessed in program via expression value or indirectly (e.g. through IL)
        /// </summary>
        /// <example>
        /// <code>
        /// [UsedImplicitly(ImplicitUseKindFlags.Access)]
        /// private void Foo() { ... }
        /// public void Test() {
        ///   var f2 = new Action(Foo);     // Entity is marked as accessed by this expression
        /// }
        /// </code>
        /// </example>
        Access = 1,

        /// <summary>
        /// Entity marked with this attribute is assigned in program via expression value or indirectly (e.g. through IL) 
        /// </summary>
        /// <example>
        /// <code>
        /// public class Test {
        ///   [UsedImplicitly(ImplicitUseKindFlags.Assign)]
        ///   public SomeClass Property { get; set; }
        /// 
        ///   public void Foo() {
        ///     Property = GetData();   // Entity is marked as assigned by this expression
        ///   }
        /// }
        /// </code>
        /// </example>
        Assign = 2,

        /// <summary>
        /// Only entity marked with attribute considered used
        /// </summary>
        /// <example>
        /// <code>
        /// // Only property is marked with attribute making the property considered used
        /// // Without attribute class will considered unused and will be reported as a redundant
        /// [UsedImplicitly(ImplicitUseKindFlags.InstantiatedWithFixedConstructorSignature)]
        /// public class Test {
        ///   public Test() {}      // This constructor won't make class un-redundant, because it does not have params
        /// 
        ///   public Test(SomePropertyDto dto) {  // This constructor sets property. If one of class constructors 
        ///     Property = dto.Property;          // have params, when constructors without params will be reported as redundant
        ///   }                                 
        /// 
        ///   public SomeClass Property { get; set; }
        /// }
        /// </code>
        /// </example>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Indicates that marked element should be considered as used, if some its member used
        /// It doesn't work now, because we can't mark members, only type definitions.
        /// This behavior is implemented in default ReSharper.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8
    }
    /// <summary>
    /// This is a Flags enum, so targets can be combined; WithMembers is Itself plus Members, giving
    /// 3.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default is the same value as Itself, 1, so the two are equal and cannot be told apart at
        /// run time.
        /// </summary>
        Default = Itself,
        Itself = 1,

        /// <summary>
        /// Members of entity marked with attribute are considered used
        /// </summary>
        /// <example>
        /// <code>
        /// // Marking class by attribute will make all properties used, as they are have implicit target
        /// // Also check ImplicitUseKindFlags.InstantiatedWithFixedConstructorSignature 
        /// [UsedImplicitly(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature, ImplicitUseTargetFlags.Members)]
        /// public class Test {
        ///   public int P1 { get { return 1;}}     // P1 is always used
        ///   public int P2 { get { return 2;}}     // P2 is always used
        /// }
        /// </code>
        /// </example>
        Members = 2,

        /// <summary>
        /// Inherited entities are considered used
        /// </summary>
        /// <example>
        /// <code>
        /// [UsedImplicitly(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature, ImplicitUseTargetFlags.WithInheritors)]
        /// public class BaseClass {
        /// }
        /// 
        /// public class SomeClass : BaseClass { // SomeClass considered used
        /// }
        /// </code>
        /// </example>
        WithInheritors = 4,

        /// <summary>
        /// Default value WithMembers
        /// </summary>
        WithMembers = Itself | Members
    }

    /// <summary>
    /// Indicates that the value of the marked element could never be <c>null</c>.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the value of the marked element could be <c>null</c> sometimes.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Should be used on attributes and causes ReSharper to not mark symbols marked with such
    /// attributes as unused (as well as by other usage inspections).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MeansImplicitUseAttribute : Attribute
    {
        public MeansImplicitUseAttribute(ImplicitUseTargetFlags targetFlags)
        {
            TargetFlags = targetFlags;
        }

        public ImplicitUseTargetFlags TargetFlags { get; private set; }
    }
}

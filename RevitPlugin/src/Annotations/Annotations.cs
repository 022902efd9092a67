using System;

namespace RevitPlugin.Annotations
{
    /// <summary>
    /// Indicates that the marked method builds string by format pattern and (optional) arguments.
    /// Parameter, which contains format string, should be given in constructor. The format string
    /// should be in <see cref="string.Format(IFormatProvider,string,object[])"/>-like form.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Delegate)]
    public sealed class StringFormatMethodAttribute : Attribute
    {
        /// <summary>Specifies which parameter of an annotated method should be treated as format-string</summary>
        public StringFormatMethodAttribute([NotNull] string formatParameterName)
        {
            // Stored as given. Nothing checks it against the method's parameters.
            FormatParameterName = formatParameterName;
        }

        [NotNull] public string FormatParameterName { get; private set; }
    }

    /// <summary>
    /// Indicates that the method parameter should be clearly identifiable and provide value completion.
    /// This annotation is not used in CLR itself but in ReSharper.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter,
        AllowMultiple = true)]
    public sealed class ValueProviderAttribute : Attribute
    {
        /// <summary>Initializes new instance of ValueProviderAttribute</summary>
        /// <param name="name">Specify which name should be used for the explicit parameter reference</param>
        public ValueProviderAttribute([NotNull] string name)
        {
            // Stored as given. Only code-analysis tooling reads it.
            Name = name;
        }

        /// <summary>Explicit name for the attributed method or parameter</summary>
        [NotNull] public string Name { get; private set; }
    }

    /// <summary>Indicates that the argument should be a string literal matching one of the parameter names of the caller</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute()
        {
        }

        /// <summary>
        /// parameterName names the parameter that carries the changed property's name.
        /// </summary>
        public NotifyPropertyChangedInvocatorAttribute([NotNull] string parameterName)
        {
            ParameterName = parameterName;
        }

        [CanBeNull] public string ParameterName { get; private set; }
    }

    /// <summary>Describes dependency between method input and output</summary>
    /// <syntax>
    /// <p>Function Definition Table syntax:</p>
    /// <list>
    /// <item>FDT      ::= FDTRow [;FDTRow]*</item>
    /// <item>FDTRow   ::= Input =&gt; Output | Output &lt;= Input</item>
    /// <item>Input    ::= ParameterName: Value [, Input]*</item>
    /// <item>Output   ::= [ParameterName: Value]* {halt|stop|void|nothing|Value}</item>
    /// <item>Value    ::= true | false | null | notnull | canbenull</item>
    /// </list>
    /// If method has single input parameter, it's name could be omitted.<br></br>
    /// Using <c>halt</c> (or <c>void</c>/<c>nothing</c>, which is the same)
    /// for method output means that methos doesn't return normally (throws or terminates the process).<br></br>
    /// Value <c>canbenull</c> is only applicable for output parameters.<br></br>
    /// You can use multiple <c>[ContractAnnotation]</c> for each FDT row, or use single attribute
    /// with rows separated by semicolon. There is no notion of order rows, all rows are checked
    /// for applicability and applied per each program state tracked by R# analysis.<br></br>
    /// </syntax>
    /// <examples><list>
    /// <item><code>[ContractAnnotation("=> halt")]</code> method terminates control flow execution</item>
    /// <item><code>[ContractAnnotation("halt &lt;= condition: false")]</code> indicates assertion method</item>
    /// <item><code>[ContractAnnotation("s:null => true")]</code> indicates required parameter, string.IsNullOrEmpty method</item>
    /// <item><code>[ContractAnnotation("s:notnull => canbenull")]</code> indicates that null argument could be passed and string would be returned, string.Concat(string, object) method</item>
    /// <item><code>[ContractAnnotation("e:null =>true")]</code> indicates required parameter, string.IsNullOrEmpty method</item>
    /// <item><code>[ContractAnnotation("=> new[]{true,false}; => new[]{false,true}")]</code> indicates method which returns next bool on every call (Random.NextDouble method)</item>
    /// <item><code>[ContractAnnotation("s:null=>void")]</code> method throws something if s is null</item>
    /// </list></examples>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContractAnnotationAttribute : Attribute
    {
        /// <summary>Initializes new instance of <see cref="ContractAnnotationAttribute"/></summary>
        /// <param name="contract">Function definition table, see <see cref="ContractAnnotationAttribute"/> syntax for details</param>
        public ContractAnnotationAttribute([NotNull] string contract)
            : this(contract, false)
        {
        }

        /// <summary>Initializes new instance of <see cref="ContractAnnotationAttribute"/></summary>
        /// <param name="contract">Function definition table, see <see cref="ContractAnnotationAttribute"/> syntax for details</param>
        /// <param name="forceFullStates">Indicates whether R# analysis should track for all <see langword="null"/>,<see langword="true"/> and <see langword="false"/> values</param>
        public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
        {
            Contract = contract;
            // The single-argument constructor passes false.
            ForceFullStates = forceFullStates;
        }

        [NotNull] public string Contract { get; private set; }

        /// <summary>
        /// Indicates whether analyzer should track all of <see langword="null"/>, <see langword="true"/> and <see langword="false"/> function
        /// states in separate program state even if such states does not have return value (e.g. constructor).
        /// </summary>
        public bool ForceFullStates { get; private set; }
    }

    /// <summary>
    /// Indicates whether the marked element should be localized.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// The parameterless form means localization is required.
        /// </summary>
        public LocalizationRequiredAttribute()
            : this(true)
        {
        }

        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        public bool Required { get; private set; }
    }

    /// <summary>
    /// Indicates that parameter is a path to a file or a folder and it can be reinterpreted when cross-compiling.
    /// Use <see cref="PathReferenceAttribute"/> parameter to specify base path. The base path should be
    /// declared with <c>[PathReference]</c> as well.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class PathReferenceAttribute : Attribute
    {
        public PathReferenceAttribute()
        {
        }

        /// <summary>
        /// The base path is itself marked PathReference, as the class summary asks.
        /// </summary>
        public PathReferenceAttribute([NotNull, PathReference] string basePath)
        {
            BasePath = basePath;
        }

        [CanBeNull] public string BasePath { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute
    {
    }

    /// <summary>
    /// Applied to itself, so it may only mark attribute classes. An attribute marked with it
    /// requires the classes it decorates to derive from BaseType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    [BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        public BaseTypeRequiredAttribute([NotNull] Type baseType)
        {
            BaseType = baseType;
        }

        [NotNull] public Type BaseType { get; private set; }
    }

    /// <summary>
    /// Marks publicly available API that should not be removed and so is treated as used.
    /// </summary>
    [MeansImplicitUseAttribute(ImplicitUseTargetFlags.WithMembers)]
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PublicAPIAttribute : Attribute
    {
        /// <summary>
        /// Inherited = false, so derived types are not marked. Comment stays null with this
        /// constructor.
        /// </summary>
        public PublicAPIAttribute()
        {
        }

        public PublicAPIAttribute([NotNull] string comment)
        {
            Comment = comment;
        }

        [CanBeNull] public string Comment { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InstantHandleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PureAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MustUseReturnValueAttribute : Attribute
    {
        public MustUseReturnValueAttribute()
        {
        }

        public MustUseReturnValueAttribute([NotNull] string justification)
        {
            Justification = justification;
        }

        [CanBeNull] public string Justification { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SourceTemplateAttribute : Attribute
    {
    }
}

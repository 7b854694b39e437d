using System;

namespace ModbusTool.Properties
{
	#region -- Nullability Annotations --

	/// <summary>
	/// Indicates that the value of the marked element could be <c>null</c> sometimes,
	/// so the check for <c>null</c> is necessary before its usage
	/// </summary>
	/// <example><code>
	/// [CanBeNull] object Test() => null;
	/// 
	/// void UseTest() {
	///   var p = Test();
	///   var s = p.ToString(); // Warning: Possible 'System.NullReferenceException'
	/// }
	/// </code></example>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property |
	                AttributeTargets.Field | AttributeTargets.Event |
	                AttributeTargets.Parameter | AttributeTargets.Delegate)]
	public sealed class CanBeNullAttribute : Attribute { }

	/// <summary>
	/// Indicates that the value of the marked element could never be <c>null</c>
	/// </summary>
	/// <example><code>
	/// [NotNull] object Foo() {
	///   return null; // Warning: Possible 'null' assignment
	/// }
	/// </code></example>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property |
	                AttributeTargets.Field | AttributeTargets.Event |
	                AttributeTargets.Parameter | AttributeTargets.Delegate)]
	public sealed class NotNullAttribute : Attribute { }

	/// <summary>
	/// Indicates that the value of the marked type (or its derivatives)
	/// cannot be compared using '==' or '!=' operators and <c>Equals()</c>
	/// should be used instead. However, using '==' or '!=' for comparison
	/// with <c>null</c> is always permitted.
	/// </summary>
	/// <example><code>
	/// [CannotApplyEqualityOperator]
	/// class NoEquality { }
	/// 
	/// class UsesNoEquality {
	///   void Test() {
	///     var ca1 = new NoEquality();
	///     var ca2 = new NoEquality();
	///     if (ca1 != null) { // OK
	///       bool condition = ca1 == ca2; // Warning
	///     }
	///   }
	/// }
	/// </code></example>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Struct)]
	public sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

	/// <summary>
	/// When applied to a target attribute, specifies a requirement for any type which is marked with
	/// the target attribute to implement or inherit specific type or types.
	/// </summary>
	/// <example><code>
	/// [BaseTypeRequired(typeof(IComponent)] // Specify requirement
	/// public class ComponentAttribute : Attribute { }
	/// 
	/// [Component] // ComponentAttribute requires implementing IComponent interface
	/// public class MyComponent : IComponent { }
	/// </code></example>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	[BaseTypeRequired(typeof(Attribute))]
	public sealed class BaseTypeRequiredAttribute : Attribute
	{
		/// <summary>
		/// Initializes new instance of BaseTypeRequiredAttribute
		/// </summary>
		/// <param name="baseType">Specifies which types are required</param>
		public BaseTypeRequiredAttribute([NotNull] Type baseType)
		{
			// Stored unchanged. This attribute is itself marked with typeof(Attribute), so any
			// type carrying it is expected to be an attribute.
			BaseType = baseType;
		}

		/// <summary>
		/// Gets or sets the required base type.
		/// </summary>
		[NotNull]
		public Type BaseType { get; private set; }
	}

	/// <summary>
	/// Indicates that the marked parameter is completely handled
	/// while the invoked method is on the stack
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class InstantHandleAttribute : Attribute
	{}

	/// <summary>
	/// Indicates that the marked method is "pure", 
	/// that is it has no side effects (so the return value is always used)
	/// </summary>
	/// <example><code>
	/// [Pure] int Multiply(int x, int y) => x * y;
	/// 
	/// void Foo() { 
	///   Multiply(123, 42); // Warning: Return value of pure method is not used
	/// }
	/// </code></example>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class PureAttribute : Attribute
	{}

	/// <summary>
	/// Indicates that marked element should be localized or not
	/// (like internationalization or user interface string)
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public sealed class LocalizationRequiredAttribute : Attribute
	{
		/// <summary>
		/// Initializes new instance of LocalizationRequiredAttribute
		/// with required flag set to true
		/// </summary>
		public LocalizationRequiredAttribute() : this(true)
		{}

		/// <summary>
		/// Initializes new instance of LocalizationRequiredAttribute
		/// </summary>
		/// <param name="required">Indicates that marked element should be user interface string (true) or not (false)</param>
		public LocalizationRequiredAttribute(bool required)
		{
			// The parameterless constructor chains here with true, so a bare
			// [LocalizationRequired] means the element should be localized.
			Required = required;
		}

		/// <summary>
		/// Indicates whether marked element should be localized or not
		/// </summary>
		public bool Required { get; private set; }
	}
	#endregion

	#region -- Source Templates --

	/// <summary>
	/// Marks a method as a source template for code analysis. Like the other attributes in this
	/// file, it has no logic and changes nothing at runtime.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class SourceTemplateAttribute : Attribute { }
	
	/// <summary>
	/// May appear several times on one method or parameter, one per macro. Target names the
	/// template parameter when the attribute sits on the method.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, AllowMultiple = true)]
	public sealed class MacroAttribute : Attribute 
	{
		/// <summary>
		/// Stored as given; the attribute does not check it.
		/// </summary>
		public string Expression { get; set; }

		/// <summary>
		/// A plain integer with no validation here.
		/// </summary>
		public int Editable { get; set; }

		/// <summary>
		/// Identifies the target parameter of a Source Template if the
		/// <see cref="MacroAttribute"/> is applied on a template method.
		/// </summary>
		public string Target { get; set; }
	}
	#endregion

	#region -- Format String Annotations --

	/// <summary>
	/// Indicates that marked parameter is a string literal and should be a subject of various format string annotations
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor | AttributeTargets.Delegate)]
	public sealed class StringFormatMethodAttribute : Attribute
	{
		/// <summary>
		/// Initializes new instance of StringFormatMethodAttribute
		/// </summary>
		/// <param name="formatParameterName">Name of parameter which is used as format string</param>
		public StringFormatMethodAttribute(string formatParameterName)
		{
			// Stored unchanged. It names the parameter holding the format string, matched by name,
			// so renaming that parameter means updating this string as well.
			FormatParameterName = formatParameterName;
		}

		/// <summary>
		/// Gets or sets the format parameter name
		/// </summary>
		public string FormatParameterName { get; private set; }
	}
	#endregion

	#region -- Value Provider --

	/// <summary>
	/// Indicates that the marked element expects one of a limited set of values,
	/// provided by the members of the named source
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class ValueProviderAttribute : Attribute
	{
		/// <summary>
		/// Name refers to the source whose members give the allowed values. It is kept exactly as
		/// passed.
		/// </summary>
		public ValueProviderAttribute(string name)
		{
			Name = name;
		}

		[NotNull]
		public string Name { get; private set; }
	}

	/// <summary>
	/// Indicates that the marked parameter receives the name of a parameter of the calling method
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class InvokerParameterNameAttribute : Attribute { }
	#endregion

	#region -- ASP.NET MVC Annotations --

	/// <summary>
	/// Indicates that the marked parameter contains a support for using a template to produce output.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class AspMvcTemplateAttribute : Attribute { }
	
	/// <summary>
	/// Indicates that the marked parameter contains a support for using a display template to produce output.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class AspMvcDisplayTemplateAttribute : Attribute { }
	
	/// <summary>
	/// Indicates that the marked parameter contains a support for using an editor template to produce output.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class AspMvcEditorTemplateAttribute : Attribute { }

	/// <summary>
	/// Indicates that the marked parameter contains a reference to an MVC view.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Method)]
	public sealed class AspMvcViewAttribute : Attribute { }

	/// <summary>
	/// Indicates that the marked parameter contains a reference to an MVC partial view.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Method)]
	public sealed class AspMvcPartialViewAttribute : Attribute { }

	/// <summary>
	/// Indicates that the marked parameter contains a reference to an MVC master.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class AspMvcMasterAttribute : Attribute { }

	/// <summary>
	/// Indicates that the marked parameter refers to an MVC model.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class AspMvcModelTypeAttribute : Attribute { }

	/// <summary>
	/// Allows disabling inspections for MVC views within a class or a method.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public sealed class AspMvcSupressViewErrorAttribute : Attribute { }
	#endregion

	#region -- ASP.NET MVC Location Formats --

	/// <summary>
	/// Assembly-level and repeatable, so several area view location formats can be declared. Each
	/// format string is stored unchanged, as in the five location-format attributes that follow.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcAreaViewLocationFormatAttribute : Attribute
	{
		public AspMvcAreaViewLocationFormatAttribute(string format)
		{
			Format = format;
		}

		public string Format { get; private set; }
	}

	/// <summary>
	/// The same pattern, for area master locations.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcAreaMasterLocationFormatAttribute : Attribute
	{
		public AspMvcAreaMasterLocationFormatAttribute(string format)
		{
			Format = format;
		}

		public string Format { get; private set; }
	}

	/// <summary>
	/// The same pattern, for area partial view locations.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcAreaPartialViewLocationFormatAttribute : Attribute
	{
		public AspMvcAreaPartialViewLocationFormatAttribute(string format)
		{
			Format = format;
		}

		public string Format { get; private set; }
	}

	/// <summary>
	/// The same pattern, for master locations outside areas.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcMasterLocationFormatAttribute : Attribute
	{
		public AspMvcMasterLocationFormatAttribute(string format)
		{
			Format = format;
		}

		public string Format { get; private set; }
	}

	/// <summary>
	/// The same pattern, for partial view locations outside areas.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcPartialViewLocationFormatAttribute : Attribute
	{
		public AspMvcPartialViewLocationFormatAttribute(string format)
		{
			Format = format;
		}

		public string Format { get; private set; }
	}

	/// <summary>
	/// The same pattern, for view locations outside areas.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AspMvcViewLocationFormatAttribute : Attribute
	{
		public AspMvcViewLocationFormatAttribute(string format)
		{
			Format = format;
		}

		public string Format { get; private set; }
	}
	#endregion
}

// Stand-in for Apple's ObjCRuntime (macOS only): handles, selectors and the registration attributes.
using System;

namespace ObjCRuntime
{
	public readonly struct NativeHandle
	{
	}

	public class Selector
	{
		public Selector(string sName)
		{
			Name = sName;
		}

		public string Name { get; }
	}
}

namespace Foundation
{
	/// <summary>Names the Objective-C class of a type; the nib loader finds classes by it.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string sName)
		{
			Name = sName;
		}

		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(string sSelector)
		{
			Selector = sSelector;
		}

		public string Selector { get; }
	}

	/// <summary>Marks a property that the nib loader connects.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class OutletAttribute : Attribute
	{
	}
}

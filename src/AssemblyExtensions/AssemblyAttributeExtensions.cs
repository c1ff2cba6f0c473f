/*
 * Adds a typed lookup of a single attribute applied to an assembly.
 */
using System;
using System.Reflection;

namespace AssemblyExtensions
{
	internal static class AssemblyAttributeExtensions
	{
		internal static TAttribute GetAssemblyAttribute<TAttribute>(this Assembly assembly) where TAttribute : Attribute
		{
			// Returns null when the attribute is absent; several matching attributes make
			// GetCustomAttribute throw AmbiguousMatchException.
			return Attribute.GetCustomAttribute(assembly, typeof(TAttribute)) as TAttribute;
		}
	}
}

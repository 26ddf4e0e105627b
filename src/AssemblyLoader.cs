/*
 * Loads the first assembly referenced by the running program whose full name starts with a given
 * prefix, then reaches into it by reflection. Types are looked up by dotted name under a fixed
 * namespace. Instances are built by trying constructors in turn. Methods and properties are
 * reached through the target's runtime type or a type the caller supplies, including non-public
 * instance members.
 */
using System;
using System.Reflection;

public class AssemblyLoader
{
	private string namespaceName;

	private Assembly assembly;

	/// <summary>
	/// The single name serves as both the assembly prefix and the namespace.
	/// </summary>
	public AssemblyLoader(string assemblyName) : this(assemblyName, assemblyName)
	{
	}

	public AssemblyLoader(string assemblyPrefix, string namespaceName)
	{
		this.namespaceName = namespaceName;
		this.assembly = null;
		// Only assemblies referenced by the executing assembly are searched, and the first prefix
		// match in array order wins. If nothing matches, assembly stays null.
		AssemblyName[] referencedAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
		for (int i = 0; i < referencedAssemblies.Length; i++)
		{
			AssemblyName assemblyName = referencedAssemblies[i];
			if (assemblyName.FullName.StartsWith(assemblyPrefix))
			{
				this.assembly = Assembly.Load(assemblyName);
				return;
			}
		}
	}

	public Type FindType(string typeName)
	{
		Type type = null;
		// The first segment names a top-level type in the namespace, and each later segment names
		// a type nested in the previous one: "Outer.Inner" resolves Outer, then Inner inside it.
		string[] parts = typeName.Split(new char[] { '.' });
		if (parts.Length != 0)
		{
			type = this.assembly.GetType(string.Concat(this.namespaceName, StringTable.a(48649), parts[0]));
		}
		for (int i = 1; i < parts.Length; i++)
		{
			// With only NonPublic in the flags, public nested types are not matched.
			type = type.GetNestedType(parts[i], BindingFlags.NonPublic);
		}
		return type;
	}

	public object CreateInstance(string typeName, params object[] args)
	{
		// Public constructors are tried in order with the same arguments. The first one that does
		// not throw supplies the result. Exceptions are swallowed, and null comes back if every
		// constructor fails.
		ConstructorInfo[] constructors = this.FindType(typeName).GetConstructors();
		for (int index = 0; index < constructors.Length; index++)
		{
			try
			{
				return constructors[index].Invoke(args);
			}
			catch
			{
			}
		}
		return null;
	}

	public object InvokeMethod(object target, string methodName, params object[] args)
	{
		return this.InvokeInstanceMethod(target, methodName, args);
	}

	public object InvokeInstanceMethod(object target, string methodName, object[] args)
	{
		return this.InvokeMethodCore(target.GetType(), target, methodName, args);
	}

	public object InvokeTypeMethod(Type type, object target, string methodName, params object[] args)
	{
		return this.InvokeMethodCore(type, target, methodName, args);
	}

	public object InvokeMethodCore(Type type, object target, string methodName, object[] args)
	{
		// The name must pick out one instance method. Overloads make GetMethod throw
		// AmbiguousMatchException.
		return type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
	}

	public object GetPropertyValue(object target, string propertyName)
	{
		return this.GetPropertyValueOf(target.GetType(), target, propertyName);
	}

	public object GetPropertyValueOf(Type type, object target, string propertyName)
	{
		return type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target, null);
	}

	public object GetStaticFieldValue(string typeName, string fieldName)
	{
		// The field is read with a null target, so this only works for a static field.
		return this.FindType(typeName).GetField(fieldName).GetValue(null);
	}
}

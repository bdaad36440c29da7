// Stand-in for System.Windows.Browser.ScriptObject of the browser plug-in runtime: a page-script object as
// the engine sees it. Its properties are the values the host side sets; Invoke calls the public method of
// that name on the .NET object it wraps (the host side's version of the script functions); ConvertTo
// turns it into a .NET value as the plug-in's bridge did.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace System.Windows.Browser
{
	/// <summary>
	/// A page-script object: named properties, and the functions of a wrapped .NET object.
	/// </summary>
	public class ScriptObject
	{
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

		/// <summary>
		/// A plain script object, with only the properties set on it.
		/// </summary>
		public ScriptObject()
		{
		}

		/// <summary>
		/// Wraps a .NET object: its public methods are the script object's functions; a DateTime stands
		/// for a script Date and an array for a script array.
		/// </summary>
		public ScriptObject(object managedObject)
		{
			ManagedObject = managedObject;
		}

		public object ManagedObject { get; private set; }

		/// <summary>
		/// The property's value, or null when it was never set.
		/// </summary>
		public object GetProperty(string name)
		{
			object value;
			_properties.TryGetValue(name, out value);
			return value;
		}

		public void SetProperty(string name, object value)
		{
			_properties[name] = value;
		}

		/// <summary>
		/// Calls the wrapped object's public method of that name taking that many arguments.
		/// </summary>
		public object Invoke(string name, params object[] args)
		{
			MethodInfo method = ManagedObject == null ? null : ManagedObject.GetType().GetMethods()
				.FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
			if (method == null)
				throw new InvalidOperationException(string.Format("Failed to invoke: {0}.", name));
			try
			{
				return method.Invoke(ManagedObject, args);
			}
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		public T ConvertTo<T>()
		{
			return (T)ConvertTo(this, typeof(T));
		}

		/// <summary>
		/// A plain script object becomes a new object of the type whose properties of the same names take its
		/// property values; a script Date becomes a UTC DateTime; a script array an array of the element type.
		/// </summary>
		private static object ConvertTo(object value, Type type)
		{
			ScriptObject scriptObject = value as ScriptObject;
			if (scriptObject != null && scriptObject.ManagedObject == null)
			{
				object result = Activator.CreateInstance(type);
				foreach (KeyValuePair<string, object> property in scriptObject._properties)
				{
					PropertyInfo target = type.GetProperty(property.Key);
					if (target != null)
						target.SetValue(result, ConvertTo(property.Value, target.PropertyType));
				}
				return result;
			}
			if (scriptObject != null)
				value = scriptObject.ManagedObject;
			if (value is DateTime && type == typeof(DateTime))
				return ((DateTime)value).ToUniversalTime();
			if (value == null || type.IsInstanceOfType(value))
				return value;
			if (type.IsArray && value is IEnumerable)
			{
				object[] items = ((IEnumerable)value).Cast<object>().ToArray();
				Array array = Array.CreateInstance(type.GetElementType(), items.Length);
				for (int i = 0; i < items.Length; i++)
					array.SetValue(ConvertTo(items[i], type.GetElementType()), i);
				return array;
			}
			return Convert.ChangeType(value, type);
		}
	}
}

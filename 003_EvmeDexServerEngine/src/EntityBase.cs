using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Reflection;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Defines the base class for all entities that are bindable to EvmeDex TemplateAssembly objects
	/// through rich data fields.
	/// </summary>
	/// <remarks>
	/// This class provides access to the properties of the inheriting instance based on a simple string
	/// indexer. It provides a generic solution to binding to CLR properties through an indexed syntax,
	/// which is more appropriate for mapping to EvmeDex constructs.
	/// </remarks>
	public abstract class EntityBase : IDataSourceRow, INotifyPropertyChanged
	{
		/// <summary>
		/// When overridden in a subclass, gets the type of the entity.
		/// </summary>
		protected abstract System.Type EntityType { get; }

		/// <summary>
		/// When overridden in a subclass, gets the dictionary of all the entity properties, keyed by the property
		/// name on the bound model.
		/// </summary>
		protected abstract Dictionary<string, PropertyInfo> PropertyInformation { get; }

		/// <summary>
		/// Gets the property information based on the specified property name. Throws an exception if the specified
		/// property is not found in the entity.
		/// </summary>
		/// <returns>The PropertyInfo instance associated with the given name.</returns>
		/// <param name="propertyName">The name of the entity property to retrieve.</param>
		private PropertyInfo GetPropertyInfo(string propertyName)
		{
			// A name that PropertyInformation maps to null is treated the same as a missing name.
			PropertyInfo retValue = GetPropertyInfo(PropertyInformation, propertyName);
			if (retValue == null)
			{
				throw new KeyNotFoundException(string.Format("The entity type '{0}' does not contain an expected public property with the name '{1}'.",
					this.GetType().FullName, propertyName));
			}

			return retValue;
		}

		/// <summary>
		/// Gets the value type associated with a given property type.
		/// </summary>
		/// <remarks>
		/// To maintain strict type bindability in data sources, Nullable versions types are used for number
		/// and boolean properties. The DateTime type is nullable already. This function returns the ValueType
		/// enumeration value for any of the supported property types. If the property type is not supported,
		/// it throws an exception.
		/// </remarks>
		/// <returns>The value type associated with the given property type.</returns>
		/// <param name="propertyInfo">The PropertyInfo instance to evaluate.</param>
		protected static ValueType GetValueType(PropertyInfo propertyInfo)
		{
			// A null PropertyInfo yields Unknown instead of throwing.
			if (propertyInfo == null)
			{
				return ValueType.Unknown;
			}

			// Only these exact types map to a value type. Non-nullable double, DateTime or bool,
			// and every other type, fall through to the ArgumentException.
			if (propertyInfo.PropertyType == typeof(string))
			{
				return ValueType.Text;
			}
			if (propertyInfo.PropertyType == typeof(double?))
			{
				return ValueType.Number;
			}
			if (propertyInfo.PropertyType == typeof(DateTime?))
			{
				return ValueType.Date;
			}
			if (propertyInfo.PropertyType == typeof(bool?))
			{
				return ValueType.TrueFalse;
			}

			throw new ArgumentException(string.Format("The entity property type '{0}' is not supported.", propertyInfo.PropertyType.FullName));
		}

		/// <summary>
		/// Gets the property information based on the specified input dictionary and property name.
		/// Returns null if the specified property name is not found in the dictionary.
		/// </summary>
		/// <returns>The PropertyInfo instance associated with the given name, or null if the name is not found.</returns>
		/// <param name="propertyInformation">The dictionary listing the available properties.</param>
		/// <param name="propertyName">The name of the entity property to retrieve.</param>
		protected static PropertyInfo GetPropertyInfo(Dictionary<string, PropertyInfo> propertyInformation, string propertyName)
		{
			PropertyInfo value = null;
			if (propertyInformation.TryGetValue(propertyName, out value))
				return value;
			return null;
		}

		/// <summary>
		/// Gets or sets the value of the specified property in the object. The value is contained in an HDValue instance.
		/// </summary>
		/// <remarks>
		/// This implementation does extensive checking to make sure the incoming name
		/// is a public property and is one of the supported types this engine handles.
		/// </remarks>
		/// <returns>The value of the specified property. The specified value must be an HDValue instance.</returns>
		/// <param name="propertyName">The name of the entity property to retrieved or set.</param>
		/// <exception cref="KeyNotFoundException">Thrown if the given property does not exist on the entity.</exception>
		/// <exception cref="ArgumentException">Thrown if the data type of the given property is not supported by the engine.</exception>
		public IValue this[string propertyName]
		{
			get
			{
				// this practice of private method calls here is intentional as it provides more succinct
				// inline stack trace information when an exception is caught on the client (the server-side trace is lost).
				PropertyInfo info = GetPropertyInfo(propertyName);
				// The property getter runs before GetValueType, so it is still invoked for an
				// unsupported property type before that call throws.
				object value = info.GetValue(this, null);

				switch(GetValueType(info))
				{
					case ValueType.Text:
						return new TextValue((string)value);

					case ValueType.Number:
						// The cast to the nullable type accepts both a boxed double and null.
						return new NumberValue((double?)value);

					case ValueType.Date:
						return new DateValue((DateTime?)value);

					case ValueType.TrueFalse:
						return new TrueFalseValue((bool?)value);

					default:
						return null;
				}
			}
			// The indexer setter does not raise PropertyChanged itself; notification comes only
			// from the property setters that SetValue invokes, if they call OnPropertyChanged.
			set
			{
				// this practice of private method calls here is intentional as it provides more succinct
				// inline stack trace information when an exception is caught on the client (the server-side trace is lost).
				PropertyInfo info = GetPropertyInfo(propertyName);

				// The switch follows the incoming value's Type, not the property's type. A
				// mismatch, such as a Text value for a double? property, makes SetValue throw
				// ArgumentException. A null value throws NullReferenceException here, and a Type
				// outside these four cases is ignored without setting anything.
				switch(value.Type)
				{
					case ValueType.Text:
						info.SetValue(this, ((IConvertible)value).ToString(null), null);
						break;

					case ValueType.Number:
						// Unanswered Number, Date and TrueFalse values are stored as null rather
						// than converted.
						info.SetValue(this, value.IsAnswered ? (double?)((IConvertible)value).ToDouble(null) : null, null);
						break;

					case ValueType.Date:
						info.SetValue(this, value.IsAnswered ? (DateTime?)((IConvertible)value).ToDateTime(null) : null, null);
						break;

					case ValueType.TrueFalse:
						info.SetValue(this, value.IsAnswered ? (bool?)((IConvertible)value).ToBoolean(null) : null, null);
						break;
				}
			}
		}

		/// <summary>
		/// Occurs when a bound property value has changed.
		/// </summary>
		/// <remarks>
		/// This is required for the data binding to notify of property changes.
		/// </remarks>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises the <see cref="EvmeDex.Server.Engine.EntityBase.PropertyChanged"/> event for the specified property name.
		/// </summary>
		/// <param name="propertyName">The name of the changed property.</param>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			// With no subscribers the event field is null, so it is checked before raising.
			if (PropertyChanged != null)
			{
				// Raise the PropertyChanged event, passing the name of the property whose value has changed.
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}

/*
 * Defines the descriptor model that queries walk through: an IDescriptor is a named node with a
 * parent and a full path, and it supports comparison, member lookup by name, coercion from text
 * and value retrieval. Marker interfaces tag the object, text and numeric kinds. Return-value
 * descriptors add parameters and a result descriptor, and they split into property values and
 * functions. An overloaded function groups several function descriptors. Dynamic descriptors let
 * members be registered by name.
 */
using System;
using System.Collections.Generic;

namespace Continua.Shared.Descriptors
{
	public enum MemberTypes
	{
		Value,
		Object,
		Function
	}

	public interface IDescriptor
	{
		IDescriptor Parent { get; set; }

		string Name { get; set; }
		string FullPath { get; }
		string Description { get; set; }

		bool Contains(IDescriptor other);
		bool EndsWith(IDescriptor other);
		bool EqualTo(IDescriptor other);
		IEnumerable<string> GetMemberNames();
		object GetValue();
		object GetObject();
		bool GreaterThan(IDescriptor other);
		bool LessThan(IDescriptor other);
		bool Matches(IDescriptor other);
		bool StartsWith(IDescriptor other);
		string ToString();
		bool TryCoerce(string value, out IDescriptor descriptor);
		bool TryGetMember(string name, out IDescriptor descriptor);
		void EscapeValue(Func<string, string> escapeFunction);
		bool HasMembers();

		bool IsValueType();
	}

	public interface IObjectDescriptor : IDescriptor
	{
	}

	public interface ITextDescriptor : IDescriptor
	{
	}

	public interface INumericDescriptor : IDescriptor
	{
	}

	/// <summary>
	/// A value read from its parent without arguments.
	/// </summary>
	public interface IPropertyValueDescriptor : IReturnValueDescriptor
	{
	}

	/// <summary>
	/// A member called with arguments; FullPath shows it with "()".
	/// </summary>
	public interface IFunctionDescriptor : IReturnValueDescriptor
	{
	}

	/// <summary>
	/// Pairs a member name with its MemberTypes kind and suggestion text.
	/// </summary>
	public interface IMemberDescription
	{
		string Name { get; }
		MemberTypes Type { get; }
		string SuggestionText { get; }
	}

	public interface IHierarchicalDescriptor : IDynamicDescriptor
	{
		Boolean DesignTime { get; set; }
	}

	public interface IDynamicDescriptor : IDescriptor
	{
		string DefaultMember { get; set; }
		/// <summary>
		/// The deprecated flag defaults to false, so callers that omit it register the member as
		/// current.
		/// </summary>
		void RegisterMember(string name, IDescriptor descriptor, bool deprecated = false);
	}

	public interface IOverloadedFunctionDescriptor : IFunctionDescriptor
	{
		/// <summary>
		/// Holds the alternatives of one overloaded function. UtilsDescriptor fills it with one
		/// FunctionDescriptor per parameter list; for example, RandomNumber gets three entries
		/// taking zero, one and two parameters.
		/// </summary>
		List<IFunctionDescriptor> FunctionDescriptors { get; }
	}

	public interface IReturnValueDescriptor : IDescriptor
	{
		InputParameter[] Parameters { get; set; }
		ParameterDefinition[] GetParameterTypes();

		IDescriptor ReturnDescriptor { get; }
	}
}

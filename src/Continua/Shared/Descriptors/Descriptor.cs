/*
 * Base for every query descriptor. Derived types supply member lookup, values and coercion, and
 * this class adds shared behaviour built on them. FullPath joins the paths of the parent chain
 * with dots, and ToString turns GetValue into display text. The comparison and text-matching
 * operations default to false, so only types that override them can ever match. CoerceToSame
 * merges several descriptors into one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    [DebuggerDisplay("I am a descriptor")]
    public abstract class Descriptor : IDescriptor
    {
        public abstract IDescriptor Parent { get; set; }

        public abstract bool TryGetMember(string name, out IDescriptor descriptor);

        public abstract bool HasMembers();

        public abstract object GetValue();

        public abstract IEnumerable<string> GetMemberNames();

        public abstract bool TryCoerce(string value, out IDescriptor descriptor);

        public virtual string Name { get; set; }
        public virtual string Description { get; set; }

        public virtual bool IsValueType()
        {
            return false;
        }

        /// <summary>
        /// Compares case-insensitively against GetMemberNames. Members that TryGetMember resolves
        /// but GetMemberNames does not list don't count, and a name listed as empty text never
        /// matches.
        /// </summary>
        public virtual bool HasMember(string name)
        {
            var match = GetMemberNames().FirstOrDefault(x => string.Equals(name, x, StringComparison.OrdinalIgnoreCase));

            return string.IsNullOrEmpty(match) == false;
        }

        /// <summary>
        /// Cache for FullPath. It is filled on first read and never reset, so later changes to
        /// Parent or Name are not reflected.
        /// </summary>
        private string _fullPath = null;
        public string FullPath
        {
            get
            {
                if (_fullPath == null)
                {
                    _fullPath = string.Empty;
                    // The Parent != this check keeps a descriptor that is its own parent from
                    // recursing into itself. A parent with a blank path adds nothing.
                    if (Parent != null && Parent != this && !string.IsNullOrWhiteSpace(Parent.FullPath))
                    {
                        _fullPath += Parent.FullPath;
                    }

                    var name = Name;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // Functions get "()" appended, so a function named Total under a parent
                        // whose path is Order reads Order.Total(). A blank Name leaves the path as
                        // the parent's.
                        if (this is IFunctionDescriptor)
                        {
                            name += "()";
                        }

                        _fullPath = string.IsNullOrWhiteSpace(_fullPath) ? name : _fullPath + "." + name;
                    }
                }

                return _fullPath;
            }
        }

        /*
		 * 
		 * Please note that using GetObject can create unescaped results
		 * if the underlying descriptor is using GetObject to present
		 * a resolved value, ie BasicDataDescriptor.GetObject() uses
		 * the "GetValue" function for each of the descriptors
		 * in the tree of parent->children, returning an array of values.
		 * 
		 */
        public virtual object GetObject()
        {
            return GetValue();
        }

        public override string ToString()
        {
            var obj = GetValue();
            if (obj != null)
            {
                // Dates use the current culture: short date "d" when a ReturnValueDescriptor's
                // return descriptor is a DateDescriptor, long time "T" for a TimeDescriptor, and
                // general "G" otherwise.
                if (obj is DateTime)
                {
                    var dt = (DateTime)obj;

                    var culture = CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.Name);

                    var returnDescriptor = (this as ReturnValueDescriptor)?.ReturnDescriptor;

                    if (returnDescriptor is DateDescriptor)
                    {
                        return dt.ToString("d", culture);
                    }
                    if (returnDescriptor is TimeDescriptor)
                    {
                        return dt.ToString("T", culture);
                    }

                    return dt.ToString("G", culture);
                }

                var val = obj.ToString();
                // Text equal to the type name means ToString was not overridden, so the value is a
                // complex object. String sequences are joined with ToCommaDelimitedList, and any
                // other collection or object throws a QueryException asking for a property or
                // function.
                if (val == obj.GetType().ToString())
                {
                    if (typeof(IEnumerable<string>).IsAssignableFrom(obj.GetType()))
                    {
                        var list = obj as IEnumerable<string>;
                        if (list != null)
                        {
                            return list.ToCommaDelimitedList();
                        }
                    }

                    if (typeof(System.Collections.IEnumerable).IsAssignableFrom(obj.GetType()))
                    {
                        throw new Exceptions.QueryException("The result of this expression '" + FullPath + "' is a collection. Specify a property or function to return a value.");
                    }

                    throw new Exceptions.QueryException("The result of this expression '" + FullPath + "' is an object. Specify a property or function to return a value.");
                }

                return val;
            }

            return string.Empty;
        }

        public virtual void EscapeValue(Func<string, string> escapeFunction)
        {
        }

        public virtual bool EqualTo(IDescriptor other)
        {
            return false;
        }

        public virtual bool GreaterThan(IDescriptor other)
        {
            return false;
        }

        public virtual bool LessThan(IDescriptor other)
        {
            return false;
        }

        public virtual bool StartsWith(IDescriptor other)
        {
            return false;
        }

        public virtual bool EndsWith(IDescriptor other)
        {
            return false;
        }

        public virtual bool Contains(IDescriptor other)
        {
            return false;
        }

        public virtual bool Matches(IDescriptor other)
        {
            return false;
        }

        /// <summary>
        /// A single descriptor is returned as it is. Otherwise the ToString of each non-null
        /// descriptor is concatenated, with no separator, into a TextDescriptor, so an empty
        /// sequence gives empty text. The ToString calls can throw for complex values.
        /// </summary>
        public static IDescriptor CoerceToSame(IEnumerable<IDescriptor> descriptors)
        {
            // If a single descriptor, return it
            if (descriptors.Count() == 1) { return descriptors.First(); }

            var sb = new StringBuilder();
            foreach (var row in descriptors)
            {
                if (row != null)
                {
                    sb.Append(row.ToString());
                }
            }

            return new TextDescriptor(sb.ToString());
        }
    }
}

/*
 * Builds "@link(type, id)[text]" markup that ties display text to an entity by a numeric type and
 * an id. A Guid id is written in hyphenated "D" form, and an integer id gets an ":int" suffix.
 */
using System;
using System.Globalization;

namespace Continua.Shared.Utils
{
	public static class Link
	{
		public static string Tag(int entityType, Guid entityId, string text)
		{
			return string.Format(CultureInfo.CurrentCulture, "@link({0}, {1:D})[{2}]", entityType, entityId, text);
		}

		public static string Tag(int entityType, Guid entityId, string text, params object[] args)
		{
			// The text is used as a format string and filled from args first, so braces produced
			// there are not read again by the outer format.
			string normalized = string.Format(CultureInfo.CurrentCulture, text, args);
			return string.Format(CultureInfo.CurrentCulture, "@link({0}, {1:D})[{2}]", entityType, entityId, normalized);
		}

		public static string Tag(int entityType, int entityId, string text)
		{
			return string.Format(CultureInfo.CurrentCulture, "@link({0}, {1:D}:int)[{2}]", entityType, entityId, text);
		}
	}
}

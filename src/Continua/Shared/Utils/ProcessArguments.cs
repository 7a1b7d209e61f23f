/*
 * Builds a command-line argument list in which each entry keeps both its real text and a masked
 * text for display. Every Add overload funnels into the separator-taking AddWithValue, which joins
 * name and value, applies masking and quoting, then appends or prepends the entry. Value joins the
 * real texts with single spaces, while ToString joins the masked texts the same way. Separator
 * only sits between a name and its value, never between entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Continua.Shared.Constants;
using Continua.Shared.Extensions;

namespace Continua.Shared.Utils
{
	public sealed class ProcessArguments : IEnumerable
	{
		private readonly List<Argument> _arguments;

		public string Separator { get; set; }

		public string GlobalShutdownEventKey { get; set; }

		public ProcessArguments() : this(" ") { }

		public ProcessArguments(string separator)
		{
			Separator = separator;
			_arguments = new List<Argument>();
		}

		public void Add(string value, QuoteType quote = QuoteType.None, bool secret = false, SecretType secretType = SecretType.Full, string maskedValue = null, bool prepend = false)
		{
			AddWithValue(null, value, Separator, quote, secret, secretType, maskedValue, prepend);
		}

		public void Add(string name, string value)
		{
			AddWithValue(name, value);
		}

		public void Add(string value, bool secret)
		{
			AddWithValue(null, value, Separator, QuoteType.None, secret);
		}

		public void AddWithValue(string name, string value, QuoteType quote = QuoteType.None, bool secret = false, SecretType secretType = SecretType.Full, string maskedValue = null, bool prepend = false)
		{
			AddWithValue(name, value, Separator, quote, secret, secretType, maskedValue, prepend);
		}

		public void AddWithValue(string name, string value, string separator, QuoteType quote = QuoteType.None, bool secret = false, SecretType secretType = SecretType.Full, string maskedValue = null, bool prepend = false)
		{
			Argument newArgument;

			// A null value with a name yields a bare name entry; with no name as well, nothing is
			// added.
			if (value == null)
			{
				if (string.IsNullOrEmpty(name))
				{
					return;
				}

				newArgument = new Argument(name);
			}
			else
			{
				// Masking happens before quoting, so the quote characters added below wrap the
				// masked text too. Secret types other than Full and UrlPassword keep the caller's
				// maskedValue.
				if (secret)
				{
					switch (secretType)
					{
						case SecretType.Full:
							maskedValue = "**********";
							break;
						case SecretType.UrlPassword:
							maskedValue = MaskPasswordInUrlValue(value);
							break;
					}
				}

				// When no mask was set or given, the real value is shown as is.
				maskedValue = maskedValue ?? value;

				// Single and Double always quote; any other non-None type quotes only when the
				// value contains a space, e.g. AutoSingle with "a b" gives 'a b', but with "ab"
				// gives ab.
				if (quote == QuoteType.Single || quote == QuoteType.Double || (quote != QuoteType.None && value.Contains(" ")))
				{
					string quoteChar = quote == QuoteType.Single || quote == QuoteType.AutoSingle ? "'" : "\"";
					value = $"{quoteChar}{value}{quoteChar}";
					maskedValue = $"{quoteChar}{maskedValue}{quoteChar}";
				}

				// For example, name "-p", separator "=" and value "x" give "-p=x".
				string argumentValue = string.IsNullOrEmpty(name) ? value : name + separator + value;
				string maskedArgumentValue = string.IsNullOrEmpty(name) ? maskedValue : name + separator + maskedValue;

				newArgument = new Argument(argumentValue, maskedArgumentValue);
			}

			if (prepend)
			{
				_arguments.Insert(0, newArgument);
			}
			else
			{
				_arguments.Add(newArgument);
			}
		}

		/// <summary>
		/// Parses the trimmed, unquoted value as an absolute URI and replaces only its password. A
		/// URI without a password comes back in Uri.ToString form. Text that does not parse is
		/// masked whole.
		/// </summary>
		private string MaskPasswordInUrlValue(string value)
		{
			value = value.Trim().RemoveQuotes();

			if (Uri.TryCreate(value, UriKind.Absolute, out Uri uriResult))
			{
				UriBuilder uriBuilder = new UriBuilder(uriResult);

				if (!string.IsNullOrEmpty(uriBuilder.Password))
				{
					uriBuilder.Password = "**********";
				}

				return uriBuilder.Uri.ToString();
			}

			return "**********";
		}

		public void AddArguments(ProcessArguments args)
		{
			// Appends the other list's entries after this list's entries, in their order.
			_arguments.AddRange(args._arguments);
		}

		public string Value
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				foreach (Argument argument in _arguments)
				{
					sb.Append(sb.Length == 0 ? argument.Value : " " + argument.Value);
				}

				return sb.ToString();
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			foreach (Argument argument in _arguments)
			{
				sb.Append(sb.Length == 0 ? argument.ToString() : $" {argument}");
			}

			return sb.ToString();
		}

		public string TextToWriteToStdIn { get; set; }

		private class Argument
		{
			public Argument(string value, string maskedValue = null)
			{
				Value = value;
				MaskedValue = maskedValue ?? value;
			}

			public string Value { get; }

			private string MaskedValue { get; }

			public override string ToString()
			{
				return MaskedValue;
			}
		}

		public ProcessArguments Clone()
		{
			// Only Separator and the entries are copied; GlobalShutdownEventKey and
			// TextToWriteToStdIn stay unset on the clone.
			ProcessArguments clone = new ProcessArguments(this.Separator);
			clone.AddArguments(this);
			return clone;
		}

		public bool CheckForAnyMatch(Func<string, bool> checkFunction)
		{
			// Tests the real values, not the masked ones.
			return _arguments.Any(a => checkFunction(a.Value));
		}

		/// <summary>
		/// The real argument values, in order; lets callers build the list with a collection
		/// initializer.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _arguments.Select(a => a.Value).GetEnumerator();
		}
	}
}

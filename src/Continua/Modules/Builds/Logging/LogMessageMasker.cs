/*
 * Replaces every occurrence of a secure variable value in a log message's text with a fixed run of
 * asterisks. On the first call that has a namespace, the secure values are fetched and cached, and
 * later namespaces are ignored. Values shorter than 4 characters are never masked. The text is
 * scanned left to right: the earliest remaining match is masked, and then the matches lying behind
 * the new position are searched again from there. Any failure is logged and leaves the message
 * text unchanged, because the text is only assigned at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Continua.Shared.Logging;
using Continua.Shared.Variables;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Logging
{
	public class LogMessageMasker
	{
		public LogMessageMasker(ILogger log)
		{
			_log = log;
		}

		private const int _minSecureVariableLength = 4;
		private const int _maxSecureVariableLength = 100;
		private readonly ILogger _log;
		private HashSet<string> _secureVariables;

		private KeyValuePair<String, int>? GetFirstDictionaryItemByValue(Dictionary<String, int> dictionary)
		{
			KeyValuePair<String, int>? result = null;
			var firstIndex = Int32.MaxValue;

			foreach (var item in dictionary)
			{
				// Entries of -1 are values with no further match and are skipped. With equal
				// indexes, the first entry in enumeration order wins because the comparison is
				// strict.
				if ((item.Value > -1) && (item.Value < firstIndex))
				{
					firstIndex = item.Value;
					result = item;
				}
			}
			return result;
		}

		private void CalculateIndexes(Dictionary<string, int> indexDictionary, string messageText)
		{
			foreach (var item in _secureVariables)
			{
				if (item.Length >= _minSecureVariableLength)
				{
					var indexOf = messageText.IndexOf(item, StringComparison.Ordinal);
					if (indexOf > -1)
						indexDictionary[item] = indexOf;
				}
			}
		}

		private void RecalculateIndexes(Dictionary<string, int> indexDictionary, string messageText, int startIndex)
		{
			var keysToChange = new List<string>();

			foreach(var pair in indexDictionary)
			{
				// Only matches that start before the cursor are searched again from it. This
				// covers values already consumed and matches that overlapped a masked region, so
				// no text is masked twice.
				if ((pair.Value < startIndex) && (pair.Value > -1))	
					keysToChange.Add(pair.Key);
			}

			foreach (var key in keysToChange)
			{
				indexDictionary[key] = messageText.IndexOf(key, startIndex, StringComparison.Ordinal);
			}
		}

		public void MaskTextMatchingSecureVariableValues(Message message, VariableNamespace variablenamespace)
		{
			try
			{
				if (String.IsNullOrWhiteSpace(message.Text))
					return;

				if (variablenamespace == null)
					return;

				if (_secureVariables == null)
					_secureVariables = variablenamespace.GetAllSecureVariableValues(_maxSecureVariableLength);

				if (_secureVariables.Count == 0)
					return;

				//first: check all indexes of all variables that should be masked
				var indexDictionary = new Dictionary<String, int>();
				
				CalculateIndexes(indexDictionary, message.Text);
					
				if (indexDictionary.Count == 0)
					return;
				
				//then, start replacing text starting from the smallest index:

				//replace the first remaining secure variable value (smallest index)
				//then recalculate all indexes starting from the new startIndex
				var sb = new StringBuilder();
				var startIndex = 0;

				KeyValuePair<String, int>? item;
				// For example, with "abcd-secret-abcd" and the values "abcd" and "secret", the
				// first pass masks at 0 (start becomes 4) and "abcd" moves to 12. Next "secret" at
				// 5 is masked after copying "-" (start becomes 11). Then "abcd" at 12 is masked.
				// This gives three masks joined by "-".
				while ((item = GetFirstDictionaryItemByValue(indexDictionary)) != null)
				{
					var index = item.Value.Value;

					if (startIndex < index)
					{
						sb.Append(message.Text, startIndex, index - startIndex);
						startIndex = index;
					}

					sb.Append("**********");
					startIndex += item.Value.Key.Length;
					RecalculateIndexes(indexDictionary, message.Text, startIndex);
				}
						
				if (startIndex < message.Text.Length)
					sb.Append(message.Text, startIndex, message.Text.Length - startIndex);

				message.Text = sb.ToString();
			}
			catch (Exception e)
			{
				_log.Error("Build Log Writer", "An unexpected error occurred while replacing secure variable values in a log message: {0}", e.ToDetailedString());
			}
		}
	}
}

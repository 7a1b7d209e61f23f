/*
 * Receives the XML transform library's log calls and writes each as one console line in the
 * @@continua format, tagged as a message, group start or group end with a lowercase status. Error,
 * warning and plain messages are always written. Overloads taking a MessageType drop Verbose
 * entries unless verbosity was requested at construction, and otherwise forward to the plain
 * overload. Each format string is expanded with string.Format before the shared SendMessage writes
 * it.
 */
using System;
using Microsoft.Web.XmlTransform;

namespace Continua.Transforms
{
    public class TransformLogger : IXmlTransformationLogger
    {
        private readonly bool _verbose;

        public TransformLogger(bool verbose)
        {
            _verbose = verbose;
        }
        
        /// <summary>
        /// For messageType message the text goes in a value attribute, while startgroup and
        /// endgroup put it in name. Single quotes are escaped with a backslash to keep the text
        /// inside the quoted attribute, so it's becomes it\'s, and Information status is written as
        /// information.
        /// </summary>
        private static void SendMessage(string message, MessageStatusType messageStatusType, string messageType = "message")
        {
            var messageSubtype = messageType == "message" ? "value" : "name";
            Console.WriteLine($"@@continua[{messageType} {messageSubtype}='{message.Replace("'", "\\'")}' status='{messageStatusType.ToString().ToLower()}']");
        }

        public void EndSection(string message, params object[] messageArgs)
        {
            SendMessage(string.Format(message, messageArgs), MessageStatusType.Information, "endgroup");
        }

        public void EndSection(MessageType type, string message, params object[] messageArgs)
        {
            // Only Verbose is filtered, and every other MessageType passes through regardless of
            // the flag.
            if (type == MessageType.Verbose && !_verbose)
            {
                return;
            }
            EndSection(message, messageArgs);
        }

        public void LogError(string file, int lineNumber, int linePosition, string message, params object[] messageArgs)
        {
            // This location prefix uses the LineNo and LinePos labels, whereas the matching
            // warning overload spells out LineNumber and LinePosition.
            SendMessage($"File: {file}, LineNo: {lineNumber}, LinePos: {linePosition}, Message: {string.Format(message, messageArgs)}", MessageStatusType.Error);
        }

        public void LogError(string file, string message, params object[] messageArgs)
        {
            SendMessage($"File: {file}, Message: {string.Format(message, messageArgs)}", MessageStatusType.Error);
        }

        public void LogError(string message, params object[] messageArgs)
        {
            SendMessage(string.Format(message, messageArgs), MessageStatusType.Error);
        }

        public void LogErrorFromException(Exception ex, string file, int lineNumber, int linePosition)
        {
            // The short type name is followed by ToString, which also contains the full type name,
            // the message and the stack trace.
            SendMessage($"File: {file}, LineNo: {lineNumber}, LinePos: {linePosition}, Exception: {ex.GetType().Name} - {ex.ToString()}", MessageStatusType.Error);
        }

        public void LogErrorFromException(Exception ex, string file)
        {
            SendMessage($"File: {file}, Exception: {ex.GetType().Name} - {ex.ToString()}", MessageStatusType.Error);
        }

        public void LogErrorFromException(Exception ex)
        {
            SendMessage($"Exception: {ex.GetType().Name} - {ex.ToString()}", MessageStatusType.Error);
        }

        public void LogMessage(string message, params object[] messageArgs)
        {
            // string.Format runs even with no arguments, so a message with a lone literal brace
            // throws FormatException here.
            SendMessage(string.Format(message, messageArgs), MessageStatusType.Information);
        }

        public void LogMessage(MessageType type, string message, params object[] messageArgs)
        {
            if (type == MessageType.Verbose && !_verbose)
            {
                return;
            }
            LogMessage(message, messageArgs);
        }

        public void LogWarning(string file, int lineNumber, int linePosition, string message, params object[] messageArgs)
        {
            SendMessage($"File: {file}, LineNumber: {lineNumber}, LinePosition: {linePosition}, Message: {string.Format(message, messageArgs)}", MessageStatusType.Warning);
        }

        public void LogWarning(string file, string message, params object[] messageArgs)
        {
            SendMessage($"File: {file}, Message: {string.Format(message, messageArgs)}", MessageStatusType.Warning);
        }

        public void LogWarning(string message, params object[] messageArgs)
        {
            SendMessage(string.Format(message, messageArgs), MessageStatusType.Warning);
        }

        public void StartSection(string message, params object[] messageArgs)
        {
            SendMessage(string.Format(message, messageArgs), MessageStatusType.Information, "startgroup");
        }

        public void StartSection(MessageType type, string message, params object[] messageArgs)
        {
            if (type == MessageType.Verbose && !_verbose)
            {
                return;
            }
            StartSection(message, messageArgs);
        }
    }

    /// <summary>
    /// Written lowercased into the status attribute. TransformLogger passes only Information,
    /// Warning and Error.
    /// </summary>
    public enum MessageStatusType
    {
        Debug,
        Success,
        Information,
        Warning,
        Error,
        Fatal
    }
}

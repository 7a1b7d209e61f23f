/*
 * Builds a namespace from the OS environment variables and saves and loads namespace hierarchies
 * as XML in a "__variables" folder under a workspace. Saving maps the business objects to DTOs,
 * cuts the chain at the first parent named "Environment", encrypts masked and password values, and
 * writes the file while holding a named mutex built from the file path. Loading reads the XML,
 * decrypts and maps back, so the loaded chain ends where saving cut it. Update merges one
 * namespace's variables into another by name.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.Common.Expressions;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Variables.Common.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace Continua.Stepping.Variables
{
    /// <summary>
    /// Utility class for composing, decomposing and modifying variable namespaces.
    /// </summary>
    public static class VariableUtilities
    {
        private const string RelativeVariablePath = "__variables";
        /// <summary>
        /// Relative path; each call joins it to the workspace path it is given.
        /// </summary>
        private static readonly string _variablesPath = Path.Combine(RelativeVariablePath, "VariableNamespaces.xml");
        /// <summary>
        /// The file name includes the machine name, giving one environment file per machine within
        /// a workspace.
        /// </summary>
        private static readonly string _environmentPath = Path.Combine(RelativeVariablePath, string.Concat(Environment.MachineName, "_Environment.xml"));

        public static VariableNamespace CreateEnvironmentNamespace()
        {
            // Created with no parent, so it is a root.
            var environmentNamespace = new VariableNamespace("Environment", null);

            var envDictionary = EnvironmentVariableUtilities.GetUserOrMachineEnvironmentVariables();
            foreach (var envVariable in envDictionary)
            {
                // The positional flags mean not masked, exported as an environment variable and
                // constant; a name that matches an earlier one ignoring case makes Add throw
                // ValidationException.
                environmentNamespace.Add(envVariable.Key, string.Empty, envVariable.Value, ElementType.Message, false, true, true);
            }

            return environmentNamespace;
        }

        public static void SerialiseNamespaceHierarchy(VariableNamespace ns, string workspacePath)
        {
            var filePath = Path.Combine(workspacePath, _variablesPath);

            // Creates the "__variables" folder on the first save into a workspace.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));                
            }

            Serialise(ns, filePath);
        }

        public static void SerialiseEnvironmentNamespace(string workspacePath)
        {
            var filePath = Path.Combine(workspacePath, _environmentPath);

            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));                
            }

            // The environment is read again at save time, so the file is a snapshot of that
            // moment.
            Serialise(CreateEnvironmentNamespace(), filePath);
        }

        private static void UnlinkEnvNamespace(VariableNamespaceDTO variableNamespaceDto)
        {
            // Only parents are checked, so a namespace named "Environment" at the start of the
            // chain is kept; the name match is case-sensitive.
            if (variableNamespaceDto.Parent == null)
            {
                return;
            }

            if (variableNamespaceDto.Parent.Name == "Environment")
            {
                variableNamespaceDto.Parent = null;
                return;
            }

            UnlinkEnvNamespace(variableNamespaceDto.Parent);
        }

        private static void EncryptMaskedVariables(VariableNamespaceDTO variableNamespaceDto)
        {
            foreach (var variable in variableNamespaceDto.Variables)
            {
                if (variable.MaskValue || variable.ElementType == ElementType.Password)
                {
                    // DTO values came through the Value getter in plain text, so every masked or
                    // password value is encrypted here once.
                    variable.Value = variable.Value.Encrypt();
                }
            }

            if (variableNamespaceDto.Parent != null)
            {
                EncryptMaskedVariables(variableNamespaceDto.Parent);
            }
        }

        private static void DecryptMaskedVariables(VariableNamespaceDTO variableNamespaceDto)
        {
            foreach (var variable in variableNamespaceDto.Variables)
            {
                if (variable.MaskValue || variable.ElementType == ElementType.Password)
                {
                    // A failed decryption is swallowed and the value stays as read from the file.
                    try
                    {
                        variable.Value = variable.Value.Decrypt();
                    }
                    catch (Exception)
                    {
                        // continue - this will fail if the variable was not encrypted. We don't need to handle this though as
                        // variables that were not encrypted do not need to be decrypted.
                    }
                }
            }

            if (variableNamespaceDto.Parent != null)
            {
                DecryptMaskedVariables(variableNamespaceDto.Parent);
            }
        }

        private static void Serialise(VariableNamespace variableNamespace, string filePath)
        {
            var variableNamespaceDto = Mapping<VariableNamespace, VariableNamespaceDTO>.Map(variableNamespace);
            // The chain is cut before encrypting, so nothing above the cut is processed or
            // written.
            UnlinkEnvNamespace(variableNamespaceDto);
            EncryptMaskedVariables(variableNamespaceDto);

            // Backslashes are reserved in Windows mutex names, so path separators become
            // underscores; the same path gives the same mutex in every process.
            var mutexName = filePath.Replace(Path.DirectorySeparatorChar, '_');
            using (var mutex = new Mutex(false, mutexName))
            {
                // The mutex is released before disposal, even if writing throws.
                mutex.WaitOne();
                try
                {
                    // False means an existing file is overwritten.
                    using (var textWriter = new StreamWriter(filePath, false))
                    {
                        var serializer = new XmlSerializer(typeof(VariableNamespaceDTO));
                        serializer.Serialize(textWriter, variableNamespaceDto);
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Reading takes no mutex, and a missing file makes the StreamReader throw.
        /// </summary>
        public static VariableNamespace DeserialiseNamespace(string workspacePath)
        {
            var filePath = Path.Combine(workspacePath, _variablesPath);
            var serializer = new XmlSerializer(typeof(VariableNamespaceDTO));

            VariableNamespaceDTO variableNamespaceDto;
            using (var textReader = new StreamReader(filePath))
            {
                variableNamespaceDto = (VariableNamespaceDTO)serializer.Deserialize(textReader);
            }

            // Values are decrypted first so that the mapping's Value setter re-encrypts Password
            // variables in its own way.
            DecryptMaskedVariables(variableNamespaceDto);

            return Mapping<VariableNamespaceDTO, VariableNamespace>.Map(variableNamespaceDto);
        }
        
        public static void Update(VariableNamespace existingNamespace, VariableNamespace newNamespace)
        {
            var existingVariables = existingNamespace.Variables;
            var newVariables = newNamespace.Variables;

            // Iterates over a snapshot so existing variables can be removed during the loop.
            foreach (var existing in existingVariables.ToArray())
            {
                // This match is case-sensitive while the add pass below ignores case: existing
                // "Foo" with new "foo" is removed here and the new object is added below.
                var updatedVariable = newVariables.FirstOrDefault(x => x.Name == existing.Name);
                if (updatedVariable == null)
                {
                    existingVariables.Remove(existing);
                }
                else
                {
                    // Type is copied before Value so the setter encrypts or defaults under the new
                    // type; Description, MaskValue and Constant keep their existing values.
                    existing.ElementType = updatedVariable.ElementType;
                    existing.AvailableAsEnvironmentVariable = updatedVariable.AvailableAsEnvironmentVariable;
                    existing.ExpandExpressions = updatedVariable.ExpandExpressions;
                    existing.Value = updatedVariable.Value;
                }
            }

            foreach (var newVariable in newVariables)
            {
                if (existingVariables.Count(x => x.Name.Equals(newVariable.Name, StringComparison.OrdinalIgnoreCase)) == 0)
                {
                    // The new namespace's own object is added, and Add re-points its Namespace at
                    // the existing namespace.
                    existingNamespace.Add(newVariable);
                }
            }
        }

    }
}

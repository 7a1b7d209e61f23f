/*
 * Stores a workspace's variable namespaces as XML files in a "__variables" folder, reads them
 * back, and rewrites variable references inside text. To write, the code maps a VariableNamespace
 * to a DTO, cuts the parent chain at the Environment namespace and encrypts masked or password
 * values. It then swaps the file in through a temporary file, inside the WithMutex call on the
 * target path. Reading runs the same wrapper in reverse: it deserialises, decrypts and maps back.
 * The current variables file can be copied to an initial-stage snapshot and restored later, and a
 * ten-second cache per workspace records whether that snapshot exists. Text helpers find %name% or
 * %namespace.name% placeholders, either collecting the variables they name or renaming one of
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using EnvironmentVariableUtilities = Continua.Shared.Utils.EnvironmentVariableUtilities;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;
using VariableNamespaceDTO = Continua.Variables.Common.DataTransferObjects.VariableNamespaceDTO;

namespace Continua.Shared.Variables
{
    public static class VariableUtilities
    {
        #region Constants and Fields

        /// <summary>
        /// Folder, relative to the workspace root, that holds every file this class reads or
        /// writes; the three file paths below are built from it once, when the type loads.
        /// </summary>
        private const string _relativeVariablePath = "__variables";

        private static readonly string _variablesRelativeFilePath = Path.Combine(_relativeVariablePath, "VariableNamespaces.xml");
        private static readonly string _initialStageVariablesRelativeFilePath = Path.Combine(_relativeVariablePath, "InitialStageVariableNamespaces.xml");
        /// <summary>
        /// The machine name is part of the file name, so machines that share a workspace each write
        /// their own environment file.
        /// </summary>
        private static readonly string _environmentVariablesRelativeFilePath = Path.Combine(_relativeVariablePath, Environment.MachineName + "_Environment.xml");
        /// <summary>
        /// Matches any character that is not a word character or hyphen; each match becomes an
        /// underscore, so "ProgramFiles(x86)" turns into "ProgramFiles_x86_".
        /// </summary>
        private static readonly Regex _variableNameRegex = new Regex(@"[^\w\d\-]", RegexOptions.Compiled);
        /// <summary>
        /// Shared by all callers of AreInitialStageVariablesAvailable; maps a workspace path to
        /// when it was last checked and whether the initial-stage file existed at that time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime? CheckAt, bool Exists)> _initialStageVariablesAvailabilityByWorkspace = new ConcurrentDictionary<string, (DateTime? CheckAt, bool Exists)>();
        /// <summary>
        /// Captures the text between two percent signs when it holds only word characters, hyphens
        /// and dots, so "%Build.Number%" yields "Build.Number" while "% x %" matches nothing.
        /// </summary>
        private static readonly Regex _findVariablesRegex = new Regex(@"%([\w\d\-_\.]+)%", RegexOptions.Compiled);

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Create a namespace for all environment user variables defined on the machine.
        /// </summary>
        /// <returns>The created user variable namespace.</returns>
        public static VariableNamespace CreateEnvironmentNamespace()
        {
            // Root namespace with no parent; UnlinkEnvNamespace looks for this exact name when it
            // detaches it before serialisation.
            var globalNamespace = new VariableNamespace("Environment", null);

            var systemVariables = EnvironmentVariableUtilities.GetUserOrMachineEnvironmentVariables();

            foreach (var kvp in systemVariables)
            {
                // After sanitising, the stored name holds only characters that the placeholder
                // regex accepts.
                var variableName = _variableNameRegex.Replace(kvp.Key, "_");
                globalNamespace.Add(variableName, string.Empty, kvp.Value, ElementType.Text);
            }

            return globalNamespace;
        }

        public static void SerialiseNamespaceHierarchy(VariableNamespace ns, string workspacePath)
        {
            var variablePath = Path.Combine(workspacePath, _variablesRelativeFilePath);

            var directoryPath = Path.GetDirectoryName(variablePath);

            // The directory is created before the null check, so even a null namespace leaves the
            // "__variables" folder in place.
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            if (ns == null)
                return;

            Serialise(ns, variablePath);
        }

        /// <summary>
        ///     Serialises environment variable namespace for the specified workspace.
        /// </summary>
        /// <param name="workspacePath">The physical path of the workspace.</param>
        public static void SerialiseEnvironmentNamespace(string workspacePath)
        {
            var variablePath = Path.Combine(workspacePath, _environmentVariablesRelativeFilePath);

            var directoryPath = Path.GetDirectoryName(variablePath);

            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            // The environment is read again on every call, so the file reflects the variables as
            // they are at the moment of serialisation.
            var ns = CreateEnvironmentNamespace();

            if (ns == null)
                return;

            Serialise(ns, variablePath);
        }

        /// <summary>
        ///     Unlink all environment namespaces from the dto.
        /// </summary>
        private static void UnlinkEnvNamespace(VariableNamespaceDTO variableNamespaceDto)
        {
            // Walks up the parents; the first ancestor named "Environment" is detached, which
            // drops it and everything above it from what gets written. A DTO with no parent is
            // left as it is.
            if (variableNamespaceDto?.Parent == null)
                return;

            if (variableNamespaceDto.Parent.Name == "Environment")
            {
                variableNamespaceDto.Parent = null;
                return;
            }

            UnlinkEnvNamespace(variableNamespaceDto.Parent);
        }

        /// <summary>
        /// Encrypts in place the value of each masked or Password-typed variable, then repeats for
        /// every ancestor. A null DTO, or one whose variable list is null, ends the walk at that
        /// level without visiting its parents.
        /// </summary>
        private static void EncryptMaskedVariables(VariableNamespaceDTO variableNamespaceDto)
        {
            if (variableNamespaceDto?.Variables == null)
                return;

            foreach (var variable in variableNamespaceDto.Variables)
            {
                // Encrypt the value if masked.
                if (variable.MaskValue || variable.ElementType == ElementType.Password)
                    variable.Value = variable.Value.Encrypt();
            }

            if (variableNamespaceDto.Parent != null)
                EncryptMaskedVariables(variableNamespaceDto.Parent);
        }

        /// <summary>
        /// Mirror of EncryptMaskedVariables, used after reading; a value that fails to decrypt is
        /// left exactly as it was read, so one bad value does not stop the rest from loading.
        /// </summary>
        private static void DecryptMaskedVariables(VariableNamespaceDTO variableNamespaceDto)
        {
            if (variableNamespaceDto?.Variables == null)
                return;

            foreach (var variable in variableNamespaceDto.Variables)
            {
                // Decrypt the value
                if (variable.MaskValue || variable.ElementType == ElementType.Password)
                {
                    try
                    {
                        variable.Value = variable.Value.Decrypt();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (variableNamespaceDto.Parent != null)
                DecryptMaskedVariables(variableNamespaceDto.Parent);
        }

        private static void Serialise(VariableNamespace variableNamespace, string filePath)
        {
            var variableNamespaceDto = Mapping<VariableNamespace, VariableNamespaceDTO>.Map(variableNamespace);

            // Unlinking runs before encryption, so the detached Environment ancestors are neither
            // encrypted nor written to the file.
            UnlinkEnvNamespace(variableNamespaceDto);
            EncryptMaskedVariables(variableNamespaceDto);

            filePath.WithMutex(
                () =>
                {
                    // The temporary file sits in the same directory under a dot-prefixed name
                    // followed by a fresh GUID in N format (32 hex digits) and ".tmp"; CreateNew
                    // makes the open fail if that name already exists.
                    var tempPath = PathUtilities.Combine(Path.GetDirectoryName(filePath), $".{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");

                    var variablesNamespaceSerializer = new XmlSerializer(typeof(VariableNamespaceDTO));

                    // Save the updated namespaces to a temporary file first.
                    using (var fs = File.Open(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var writer = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)))
                    {
                        // Written as UTF-8 with a byte-order mark; both flushes run before the
                        // stream closes, so the data is on disk before the temporary file takes
                        // the target's place.
                        variablesNamespaceSerializer.Serialize(writer, variableNamespaceDto);
                        writer.Flush();
                        fs.Flush(flushToDisk: true);
                    }

                    // An existing target is swapped out with File.Replace; if that throws, the
                    // target is deleted and the temporary file moved into its place. When no
                    // target exists, a plain move is enough.
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            // The null backup argument means no backup copy of the old file is
                            // kept.
                            File.Replace(tempPath, filePath, null);
                        }
                        catch
                        {
                            File.Delete(filePath);
                            File.Move(tempPath, filePath);
                        }
                    }
                    else
                    {
                        File.Move(tempPath, filePath);
                    }
                });

        }

        /// <summary>
        ///     Checks whether the initial stage variables file exists for the workspace, caching the result for ten seconds.
        /// </summary>
        /// <param name="workspacePath">The physical path of the workspace.</param>
        /// <returns>True if initial stage variables exist for the workspace.</returns>
        public static bool AreInitialStageVariablesAvailable(string workspacePath)
        {
            // A cached answer is reused while it is under ten seconds old: checked at time t, a
            // call at t+9s returns the stored flag without touching the disk, while one at t+11s
            // checks the file again. With no entry, TryGetValue leaves the tuple at its default,
            // whose null CheckAt forces a fresh check.
            if (_initialStageVariablesAvailabilityByWorkspace.TryGetValue(workspacePath, out var initialStageVariablesExists)
             && initialStageVariablesExists.CheckAt != null
             && initialStageVariablesExists.CheckAt.Value.AddSeconds(10) > DateTime.Now)
            {
                return initialStageVariablesExists.Exists;
            }

            // The tuple is a value type, so it is filled in locally and then stored whole under
            // the workspace key, whether or not an entry existed.
            initialStageVariablesExists.CheckAt = DateTime.Now;
            var result = File.Exists(PathUtilities.Combine(workspacePath, _initialStageVariablesRelativeFilePath));
            initialStageVariablesExists.Exists = result;
            _initialStageVariablesAvailabilityByWorkspace.AddOrUpdate(
                workspacePath,
                addValueFactory: x => initialStageVariablesExists,
                updateValueFactory: (key, oldValue) => initialStageVariablesExists);

            // Clean up old results...
            try
            {
                // Removes every entry older than ten seconds so that paths no longer queried do
                // not pile up; an exception during cleanup is ignored and the fresh result is
                // still returned.
                foreach (var key in _initialStageVariablesAvailabilityByWorkspace.Where(x => x.Value.CheckAt == null || x.Value.CheckAt.Value.AddSeconds(10) < DateTime.Now).Select(x => x.Key).ToList())
                    _initialStageVariablesAvailabilityByWorkspace.TryRemove(key, out _);
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        ///     Copies the current (or build) stage variables to the initial stage variables file.
        /// </summary>
        /// <param name="workspacePath">The physical path of the workspace.</param>
        public static bool CopyInitialStageVariables(string workspacePath)
        {
            var variablesFilePath = PathUtilities.Combine(workspacePath, _variablesRelativeFilePath);
            var initialVariablesFilePath = PathUtilities.Combine(workspacePath, _initialStageVariablesRelativeFilePath);

            // Snapshots the current file, overwriting any earlier snapshot; the return value is
            // whatever FileUtilities.CopyFile reports.
            return FileUtilities.CopyFile(variablesFilePath, initialVariablesFilePath, overwriteExisting: true);
        }

        /// <summary>
        ///     Copies the initial stage variables file back over the current variables file.
        /// </summary>
        /// <param name="workspacePath">The physical path of the workspace.</param>
        public static bool RevertBuildVariablesToInitialStageVariables(string workspacePath)
        {
            var variablesFilePath = PathUtilities.Combine(workspacePath, _variablesRelativeFilePath);
            var initialVariablesFilePath = PathUtilities.Combine(workspacePath, _initialStageVariablesRelativeFilePath);

            // The reverse of CopyInitialStageVariables: the snapshot overwrites the current
            // variables file.
            return FileUtilities.CopyFile(initialVariablesFilePath, variablesFilePath, overwriteExisting: true);
        }

        public static VariableNamespace DeserialiseInitialStageVariableNamespace(string workspacePath, ILogger log)
        {
            var filePath = Path.Combine(workspacePath, _initialStageVariablesRelativeFilePath);

            // Without a snapshot the current variables file is read instead, and that path returns
            // null if the current file is missing too.
            if (!File.Exists(filePath))
                return DeserialiseCurrentVariableNamespace(workspacePath, log);

            return DeserialiseVariableNamespace(filePath, log);
        }

        public static VariableNamespace DeserialiseCurrentVariableNamespace(string workspacePath, ILogger log)
        {
            var filePath = Path.Combine(workspacePath, _variablesRelativeFilePath);

            if (!File.Exists(filePath))
                return null;

            return DeserialiseVariableNamespace(filePath, log);
        }

        public static VariableNamespace DeserialiseVariableNamespace(string filePath, ILogger log)
        {
            // Reading runs inside WithMutex on the file path, the same call Serialise uses when
            // writing that file.
            var variableNamespaceDto = filePath.WithMutex(() =>
            {
                try
                {
                    var variablesNamespaceSerializer = new XmlSerializer(typeof(VariableNamespaceDTO));

                    using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // An empty file is logged as a warning and yields null rather than going
                        // through the error path below.
                        if (fileStream.Length == 0)
                        {
                            log.Warning("Variables", "Deserialising variables from file: {0} failed. File is empty.", filePath);
                            return null;
                        }

                        using (var r = new StreamReader(fileStream, Encoding.UTF8))
                        {
                            return (VariableNamespaceDTO)variablesNamespaceSerializer.Deserialize(r);
                        }
                    }
                }
                catch (Exception e)
                {
                    // On any failure the raw content is read again for the error log; if that
                    // second read also fails, its message takes the content's place. Either way
                    // the lambda yields null.
                    string content;
                    try
                    {
                        content = File.ReadAllText(filePath);
                    }
                    catch (Exception ex)
                    {
                        content = "Failed to read file: " + ex.Message + ">";
                    }

                    log.Error("Variables", "Failed to deserialise variables from file: {0}. Error: {1}.\nFile content:\n{2}", filePath, e.Message, content);
                    return null;
                }
            });

            // A null DTO from either failure path also reaches this call, and
            // DecryptMaskedVariables returns at once for it.
            DecryptMaskedVariables(variableNamespaceDto);

            return Mapping<VariableNamespaceDTO, VariableNamespace>.Map(variableNamespaceDto);
        }

        /// <summary>
        /// Brings existingNamespace in line with newNamespace, matching variables by name without
        /// regard to case and keeping the existing Variable objects where the names match.
        /// Duplicate names in either list collapse to their first occurrence.
        /// </summary>
        public static void Update(VariableNamespace existingNamespace, VariableNamespace newNamespace)
        {
            // Dictionary<string, Variable> to preserve all information for each variable
            // In case the type is a list or other more complex types to contain list values
            // and additional variables with user-defined types. this information is lost
            // when only value is available.
            var existingVariables = existingNamespace.Variables.GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToDictionary(v => v.Name, v => v, StringComparer.OrdinalIgnoreCase);
            var newVariables = newNamespace.Variables.GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToDictionary(v => v.Name, v => v, StringComparer.OrdinalIgnoreCase);

            foreach (var v in existingVariables.Values)
            {
                // An existing variable with no counterpart, or a null one, is removed. Example:
                // existing {A, b} and new {B, C} give A removed, b updated and renamed "B", and C
                // added.
                if (!newVariables.TryGetValue(v.Name, out var newVar) || newVar == null)
                {

                    existingNamespace.Remove(v.Name);
                    continue;
                }

                // Only these five properties come from the new variable, and other properties keep
                // their existing values; copying the name applies a case-only change such as
                // "build" to "Build".
                v.ElementType = newVar.ElementType;
                v.AvailableAsEnvironmentVariable = newVar.AvailableAsEnvironmentVariable;
                v.ExpandExpressions = newVar.ExpandExpressions;
                v.Value = newVar.Value;
                v.Name = newVar.Name;
            }

            // New variables with no case-insensitive match among the existing ones are passed to
            // Add as the objects taken from newNamespace.
            foreach (var newVar in newVariables.Values)
            {
                if (!existingVariables.ContainsKey(newVar.Name))
                    existingNamespace.Add(newVar);
            }
        }

        /// <summary>
        ///     Add all the variables from the provided text, and all their value-expression variables.
        /// </summary>
        public static void AddVariablesFromText(Dictionary<string, NamespacedEntityDTO> variables, VariableNamespace configurationVariableNamespace, string text)
        {
            if (variables == null)
                throw new ArgumentNullException(nameof(variables));

            if (string.IsNullOrWhiteSpace(text))
                return;

            // Each captured placeholder is split at its first dot into a namespace and a name;
            // when the split yields no name, the whole capture is treated as the name and resolved
            // against any namespace.
            foreach (Match match in _findVariablesRegex.Matches(text))
            {
                string variableName;

                var aNamespace =
                    (match.Groups.Count > 1 ? match.Groups[1].Value : match.Value?.Trim('%'))
                    .SplitOnFirstMatch(".", out variableName);

                // No namespace present, so namespace is actually the variable name
                if (variableName == null)
                {
                    variableName = aNamespace;
                    aNamespace = string.Empty;
                }

                if (string.IsNullOrWhiteSpace(variableName))
                    continue;

                var namespaceName = string.Empty;
                Variable foundVariable;

                if (string.IsNullOrWhiteSpace(aNamespace))
                {
                    // Try to resolve the variable from any namespace
                    if (!configurationVariableNamespace.TryResolve(variableName, out foundVariable) || foundVariable == null)
                        continue;

                    // The key is the lowercased "namespace.name" of the resolved variable, so
                    // "%Number%" resolved in namespace "Build" and "%build.number%" share the key
                    // "build.number".
                    namespaceName = $"{foundVariable.Namespace.Name}.{foundVariable.Name}".ToLower();

                    if (variables.ContainsKey(namespaceName))
                        continue;
                }
                else
                {
                    // Try to resolve the variable from the given namespace
                    namespaceName = $"{aNamespace}.{variableName}".ToLower();

                    // Qualified references are checked against the dictionary before resolving, so
                    // a repeat skips the lookup; references that fail to resolve are skipped
                    // without error.
                    if (variables.ContainsKey(namespaceName))
                        continue;

                    if (!configurationVariableNamespace.TryResolve(aNamespace, variableName, out foundVariable) || foundVariable == null)
                        continue;
                }

                // Resolved, let's add it
                var namespacedEntityDto = new NamespacedEntityDTO(foundVariable.Id, foundVariable.Namespace.Name, foundVariable.Name);
                // Both branches have already checked ContainsKey, so this Add never meets a key
                // this loop has already added.
                variables.Add(namespaceName, namespacedEntityDto);
            }
        }

        /// <summary>
        ///     @param replacedText The replaced text that has the matched variable names with prefixes substituted with the new
        ///     variable name with the same prefixes.
        /// </summary>
        /// <returns>The number of occurrences the old variable name with a prefix was found in the text.</returns>
        public static int ReplaceVariablesInText(string text, string oldVariableName, string newVariableName, IList<string> prefixes, out string replacedText)
        {
            // replacedText stays null whenever the method returns 0, so the caller has to keep its
            // original text in that case.
            replacedText = null;

            if (string.IsNullOrWhiteSpace(text) || prefixes == null)
                return 0;

            // Check if any variable placeholders exist in the text using our static method
            if (!_findVariablesRegex.IsMatch(text))
                return 0;

            var sb = new StringBuilder();
            bool inNamedVariable = false;
            int namedVariableStart = -1;
            int variablesRemapped = 0;

            // Characters outside percent pairs are copied straight to the builder, while the text
            // between a pair is collected and compared as a possible variable name. Text such as
            // "50% and 60%" therefore treats " and 60" as a candidate and writes it back
            // unchanged.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '%')
                {
                    if (inNamedVariable)
                    {
                        // Possible variable in text
                        inNamedVariable = false;

                        // An empty pair "%%" has nothing between its signs and is written back as
                        // "%%".
                        if (namedVariableStart >= 0 && namedVariableStart < i)
                        {
                            string var = text.Substring(namedVariableStart, i - namedVariableStart);

                            // Check if this variable name can be found in the prefixes list
                            foreach (var prefix in prefixes)
                            {
                                // Each prefix is compared in turn, and an empty prefix matches the
                                // bare name. Example: for "a %Env.Old% b" with old "Old", new
                                // "New" and prefixes ["Env", ""], "Env.Old" matches "Env" and
                                // becomes "Env.New", giving "a %Env.New% b" and a count of 1.
                                var v = string.IsNullOrWhiteSpace(prefix)
                                    ? oldVariableName
                                    : $"{prefix}.{oldVariableName}";

                                // After a match the loop goes on, comparing later prefixes with
                                // the name as it is after the replacement.
                                if (var.Equals(v, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Yes, lets replace
                                    var = string.IsNullOrWhiteSpace(prefix)
                                        ? newVariableName
                                        : $"{prefix}.{newVariableName}";

                                    variablesRemapped++;
                                }
                            }

                            sb.Append($"%{var}%");
                        }
                        else
                        {
                            sb.Append("%%");
                        }
                    }
                    else
                    {
                        // Starting a new variable name placeholder
                        inNamedVariable = true;
                        // The name starts just after the opening '%'.
                        namedVariableStart = i + 1;
                    }
                    continue;
                }
                else if (!inNamedVariable)
                {
                    // Append character to text
                    sb.Append(c);
                }
            }

            // With no replacement, the rebuilt text is thrown away.
            if (variablesRemapped == 0)
                return 0;

            // Finish scanning any partially found variable name - append as is
            if (inNamedVariable)
            {
                // Stepping back one position takes in the opening '%', so an unclosed tail such as
                // "%abc" is appended exactly as it was.
                namedVariableStart--;
                if (namedVariableStart >= 0 && namedVariableStart < text.Length)
                    sb.Append(text.Substring(namedVariableStart));
            }

            replacedText = sb.ToString();

            return variablesRemapped;
        }

        #endregion
    }
}

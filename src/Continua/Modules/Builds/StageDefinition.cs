/*
 * Persisted definition of one stage in a configuration version: its name and order, promotion and
 * requeue settings, condition lists, rule texts, and its actions kept as a serialized linked list
 * in Actions. The constructor and each mutating method deserialize Actions with ActionSerializer,
 * work on the linked list and serialize it back. Agent requirements from the stage and from
 * enabled build actions are combined into a cached JSON string, AllRequirements, and gathering
 * them also refreshes RequiresLicense. Copy clones a stage into another configuration version, and
 * the protected-field path restores protected action values from the previous actions when the
 * client does not resend them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Continua.Core.EntityValidation;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Continua.Shared.Logging;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using Newtonsoft.Json.Linq;
using Continua.Shared.PropertyCollectors;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Modules.Builds
{
    public class StageDefinition : Core.Entities.Entity<StageDefinition>
    {
        /// <summary>
        /// Fills every collection with an empty list, so Copy and the requirement methods can
        /// enumerate them without null checks, and seeds default rule texts and settings: promote
        /// automatically, enabled, never requeue, and Or for all three condition lists.
        /// </summary>
        public StageDefinition()
        {
            GateConditions = new List<Expression>();
            AgentRequirements = new List<Expression>();
            PromoteConditions = new List<Expression>();
            SkipConditions = new List<Expression>();
            SharedResourceLocks = new List<Continua.Modules.Builds.SharedResourceLocks.StageSharedResourceLock>();
            ArtifactRules = "#Artifact rules\n" +
                            "#---------------------------------------------------\n" +
                            "#Register all variables as artifacts\n" +
                            "# nunit | Output\\**.xml\n" +
                            "\n" +
                            "#---------------------------------------------------\n";
            WorkspaceRules = "#Server to agent rules\n" +
                             "#---------------------------------------------------\n" +
                             "#copy output from previous stages to agent\n" +
                             "/Output/** >> /Output\n" +
                             "\n" +
                             "#---------------------------------------------------\n" +
                             "#Agent to server rules\n" +
                             "#---------------------------------------------------\n" +
                             "#copy output from the agent to the server\n" +
                             "/ < /Output**\n" +
                             "\n" +
                             "#---------------------------------------------------\n";

            WorkspaceRepositoryRules = "#Source rules\n" +
                                       "#---------------------------------------------------\n" +
                                       "#export all source to agent workspace\n" +
                                       "$Source$ >> Source\n" +
                                       "\n" +
                                       "#---------------------------------------------------\n";



            AutomaticallyPromote = true;
            Enabled = true;
            RequeueEnabled = StageRequeueEnabledEnum.Never;
            SkipConditionsLogic = ConditionExpressionLogic.Or;
            PromoteConditionsLogic = ConditionExpressionLogic.Or;
            GateConditionsLogic = ConditionExpressionLogic.Or;
            // Bitwise AND-NOT clears Undefined and Timeout from the All mask, so by default
            // artifacts are registered for every other result.
            RegisterArtifactsForResults = ResultFlag.All & ~ResultFlag.Undefined & ~ResultFlag.Timeout;
        }

        /// <summary>
        /// Chains to the parameterless constructor for defaults, then sets identity, order and
        /// timeout promotion; the default of 72 applies only when the caller omits that argument.
        /// </summary>
        public StageDefinition(Core.Entities.Project project, ConfigurationVersion configVersion, string name, int order, string actions = null, bool automaticallyTimeoutStagePromotion = false, int automaticTimeoutStagePromotionDuration = 72) : this()
        {
            Name = name;
            Project = project;
            StageOrder = order;
            ConfigurationVersion = configVersion;
            AutomaticallyTimeoutStagePromotion = automaticallyTimeoutStagePromotion;
            AutomaticTimeoutStagePromotionDuration = automaticTimeoutStagePromotionDuration;
            // Supplied action JSON is round-tripped through the linked list so identifiers are
            // assigned before it is stored; a null leaves Actions unset.
            if (actions != null)
            {
                var actionLinkedList = ActionSerializer.Deserialize(actions);
                ActionSerializer.AssignIdentifiers(actionLinkedList);
                Actions = ActionSerializer.Serialize(actionLinkedList);
            }
        }

        [Required]
        [SkipRecursiveValidation]
        public virtual Core.Entities.Project Project { get; set; }

        /// <summary>
        /// A name must start with a word character and may not end in a space; a single character
        /// is matched by the first branch. For example "Build (x64)" passes, while " Build" and
        /// "Build " fail.
        /// </summary>
        [Required]
        [StringLength(128)]
        [RegularExpression(@"^(?:\w|\w[\w \{\-\}\.\(\)\:]*[\w\{\-\}\.\(\)\:]+)$", ErrorMessage = "Stage Name  must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {{}}-_():.")]
        public virtual string Name { get; set; }

        [StringLength(1024)]
        public virtual string Description { get; set; }

        [Required]
        [SkipRecursiveValidation]
        public virtual ConfigurationVersion ConfigurationVersion { get; set; }

        public virtual bool AutomaticallyPromote { get; set; }

        public virtual IList<Expression> PromoteConditions { get; set; }

        public virtual bool Enabled { get; set; }

        public virtual StageRequeueEnabledEnum RequeueEnabled { get; set; }

        public virtual IList<Expression> SkipConditions { get; set; }

        public virtual ConditionExpressionLogic SkipConditionsLogic { get; set; }

        public virtual ConditionExpressionLogic PromoteConditionsLogic { get; set; }

        public virtual ConditionExpressionLogic GateConditionsLogic { get; set; }

        /// <summary>
        /// Shared by every copy of a stage: Copy sets it to the source's Id when it is still empty
        /// and otherwise keeps it, so a stage with Id A copied, and that copy copied again, gives
        /// two copies that both carry A.
        /// </summary>
        public virtual Guid StageEditId { get; set; }

        public virtual Guid CloneEditId { get; set; }

        public virtual int StageOrder { get; set; }

        public virtual bool AutomaticallyTimeoutStagePromotion { get; set; }

        public virtual int AutomaticTimeoutStagePromotionDuration
        { get; set; }

        /// <summary>
        /// Holds the serialized action linked list; every assignment in this class stores the
        /// output of ActionSerializer.Serialize.
        /// </summary>
        [StringLength(10485760)]
        public virtual string Actions { get; protected set; }

        [StringLength(10240)]
        public virtual string ArtifactRules { get; set; }

        [StringLength(10240)]
        public virtual string WorkspaceRules { get; set; }

        [StringLength(10240)]
        public virtual string WorkspaceRepositoryRules { get; set; }

        public virtual bool LogWorkspaceFiles { get; set; }

        public virtual bool LogRepositoryFiles { get; set; }

        public virtual bool LogArtifactFiles { get; set; }

        public virtual ResultFlag RegisterArtifactsForResults { get; set; }

        public virtual IList<Expression> AgentRequirements { get; set; }

        public virtual IList<Expression> GateConditions { get; set; }

        public virtual IList<Continua.Modules.Builds.SharedResourceLocks.StageSharedResourceLock> SharedResourceLocks { get; set; }

        /// <summary>
        /// Cached JSON array of every requirement expression; null means not yet computed, and
        /// GetAllRequirements then fills it.
        /// </summary>
        [StringLength(10240)]
        public virtual string AllRequirements { get; set; }

        /// <summary>
        /// Recomputed whenever action requirements are gathered, which happens when requirements
        /// are processed while Actions is not null.
        /// </summary>
        public virtual bool RequiresLicense { get; set; }

        [StringLength(10240)]
        public virtual string AgentPriorityExpression { get; set; }

        public virtual bool ReversePriorityOrder { get; set; }

        public virtual bool PriorityOverridesCapacity { get; set; }

        /// <summary>
        /// Always recomputes, unlike GetAllRequirements, which only fills a null cache; call it
        /// after changing AgentRequirements or Actions so the cached JSON and RequiresLicense
        /// reflect them.
        /// </summary>
        public virtual void UpdateAllRequirements()
        {
            AllRequirements = ProcessAllRequirements();
        }

        /// <summary>
        /// Builds the combined list in a fixed order: the stage's own requirements, then those from
        /// enabled build actions, then the server file transport requirement, and returns it as
        /// JSON.
        /// </summary>
        private string ProcessAllRequirements()
        {
            // ToList makes a copy, so the entries added below never reach AgentRequirements
            // itself.
            var requirements = AgentRequirements.ToList();

            if (Actions != null)
            {
                var actionRequirements = GetAllActionRequirements();

                requirements.AddRange(actionRequirements);
            }

            // Added unconditionally, so the result holds at least this one expression even when
            // neither the stage nor its actions have requirements.
            requirements.Add(new Expression("$Agent.ServerFileTransport$"));

            return requirements.ToJson();
        }

        private List<Expression> GetAllActionRequirements()
        {
            var requirements = new List<Expression>();

            var actionLinkedList = ActionSerializer.Deserialize(Actions);

            // Reset first so that a license need from actions that were removed or disabled does
            // not carry over; the visit below ORs it back in from each enabled build action.
            RequiresLicense = false;
            SteppingUtilities.Visit(actionLinkedList, currentAction =>
            {
                // Disabled actions contribute neither requirements nor a license need; the
                // callback returns false for them.
                if (!currentAction.Enabled)
                    return false;

                // Enabled actions that are not build actions have nothing to gather and return
                // true, as processed build actions do.
                if (!(currentAction is BuildAction buildAction))
                    return true;

                RequiresLicense = RequiresLicense || buildAction.RequiresLicense();

                var agentRequirements = buildAction.GetAgentRequirements();
                foreach (var agentRequirement in agentRequirements)
                {
                    // Blank entries and entries starting with a dot are skipped.
                    if (string.IsNullOrWhiteSpace(agentRequirement) || agentRequirement.StartsWith("."))
                        continue;

                    // Each remaining name is wrapped as an agent property reference, e.g. "DotNet"
                    // becomes "$Agent.DotNet$".
                    requirements.Add(new Expression("$Agent." + agentRequirement + "$"));
                }

                return true;
            });

            return requirements;
        }

        /// <summary>
        /// Computes and stores the cache only when it is null; an existing cache is used as is,
        /// even if Actions changed since it was built. Each call returns a fresh list deserialized
        /// from the JSON.
        /// </summary>
        public virtual List<Expression> GetAllRequirements()
        {
            if (AllRequirements == null)
            {
                string requirementsString;
                AllRequirements = requirementsString = ProcessAllRequirements();
            }

            var requirementsList = AllRequirements.FromJson<List<Expression>>();

            return requirementsList;
        }

        /// <summary>
        /// Creates a new stage with the same settings under newConfigurationVersion. Condition and
        /// requirement expressions are duplicated with Copy rather than shared, so the clone's
        /// collections are independent of the source's.
        /// </summary>
        public virtual StageDefinition Copy(ConfigurationVersion newConfigurationVersion)
        {
            // Passing Actions through the constructor re-runs identifier assignment on the copied
            // actions; the initializer then overrides the constructor's defaults with this stage's
            // values.
            var stage = new StageDefinition(Project, newConfigurationVersion, Name, StageOrder, Actions, AutomaticallyTimeoutStagePromotion, AutomaticTimeoutStagePromotionDuration)
            {
                StageEditId = (StageEditId == Guid.Empty) ? Id : StageEditId, //if we don't have a stageEditId, then set it to this node's Id
                Description = Description,
                AutomaticallyPromote = AutomaticallyPromote,
                Enabled = Enabled,
                RequeueEnabled = RequeueEnabled,
                ArtifactRules = ArtifactRules,
                LogArtifactFiles = LogArtifactFiles,
                RegisterArtifactsForResults = RegisterArtifactsForResults,
                WorkspaceRules = WorkspaceRules,
                LogWorkspaceFiles = LogWorkspaceFiles,
                WorkspaceRepositoryRules = WorkspaceRepositoryRules,
                LogRepositoryFiles = LogRepositoryFiles,
                Archived = Archived,
                RequiresLicense = RequiresLicense,
                SkipConditionsLogic = SkipConditionsLogic,
                PromoteConditionsLogic = PromoteConditionsLogic,
                GateConditionsLogic = GateConditionsLogic,
                AllRequirements = AllRequirements ?? ProcessAllRequirements()
            };

            foreach (var agentRequirement in AgentRequirements)
            {
                stage.AgentRequirements.Add(agentRequirement.Copy());
            }

            foreach (var gateCondition in GateConditions)
            {
                stage.GateConditions.Add(gateCondition.Copy());
            }

            foreach (var promoteCondition in PromoteConditions)
            {
                stage.PromoteConditions.Add(promoteCondition.Copy());
            }

            foreach (var skipCondition in SkipConditions)
            {
                stage.SkipConditions.Add(skipCondition.Copy());
            }

            // Each lock copy is given the new stage, not this one.
            foreach (var stageSharedResourceLock in SharedResourceLocks)
            {
                stage.SharedResourceLocks.Add(stageSharedResourceLock.Copy(stage));
            }

            stage.AgentPriorityExpression = AgentPriorityExpression;

            return stage;
        }

        /// <summary>
        /// Replaces Actions with the given linked list after assigning identifiers; a null list
        /// returns early and leaves the stored actions untouched.
        /// </summary>
        public virtual void UpdateActions(Action actionLinkedList)
        {
            if (actionLinkedList == null)
                return;             //nothing to do, and we don't want to wipe out the current actions

            // Identifiers are assigned before serializing so the stored JSON carries them;
            // UpdateProtectedFields later matches actions against previous ones by Id.
            ActionSerializer.AssignIdentifiers(actionLinkedList);
            Actions = ActionSerializer.Serialize(actionLinkedList);
        }

        /// <summary>
        /// Updates the stage actions, persisting the 'private' properties if needed.
        /// 
        /// The 'previousActions' parameter is used to carry over the values of private properties from
        /// unchanged actions.
        /// 
        /// </summary>
        /// <param name="actions">Updated actions</param>
        /// <param name="previousActions">Previous actions</param>
        public virtual List<string> UpdateActions(string actions, string previousActions)
        {
            // An empty or null string does not clear anything: it returns no messages and leaves
            // Actions as it was.
            if (string.IsNullOrEmpty(actions))
                return new List<string>();
            
            var actionLinkedList = ActionSerializer.Deserialize(actions);

            // Runs before storing because it writes restored protected values into this same
            // linked list, passes them to UpdatePrivateProperties and then nulls them, and that
            // modified list is what gets serialized.
            var messages = UpdateProtectedFields(previousActions, actions, actionLinkedList);

            UpdateActions(actionLinkedList);

            return messages;
        }

        /// <summary>
        /// Seralize the action details into an action id -> dictionary of action field to value lookup. 
        /// </summary>
        /// <param name="actionLinkedListJson"></param>
        /// <param name="actionPropertyLookup"></param>
        public static void GenerateActionPropertyLookup(string actionLinkedListJson, Dictionary<Guid, Dictionary<string, object>> actionPropertyLookup)
        {
            // JToken.Parse throws on malformed JSON before any entry is added.
            GenerateActionPropertyLookup(JToken.Parse(actionLinkedListJson), actionPropertyLookup);
        }

        /// <summary>
        /// Seralize the action details into an action id -> dictionary of action field to value lookup. 
        /// </summary>
        /// <param name="actionLinkedList"></param>
        /// <param name="actionPropertyLookup"></param>
        private static void GenerateActionPropertyLookup(JToken actionLinkedList, Dictionary<Guid, Dictionary<string, object>> actionPropertyLookup)
        {
            Guid actionID = Guid.Empty;   //this one is just used for exception message - not stored

            var idToken = actionLinkedList[nameof(Action.Id)];

            try
            {
                // A node without a parseable Id is not stored, but its children and following
                // siblings are still walked.
                if (Guid.TryParse(idToken?.Value<string>(), out actionID))
                {

                    // Dropping Next and FirstChild limits each entry to that action's own fields
                    // instead of the whole subtree that follows it.
                    var actionFieldValues = actionLinkedList.ToPropertyDictionary()
                        .Where(pair => pair.Key != nameof(Action.Next) && pair.Key != nameof(IParent.FirstChild))
                        .ToDictionary(pair => pair.Key, pair => pair.Value);

                    // Dictionary.Add throws on a duplicate Id; the catch below wraps that error
                    // together with the action id.
                    actionPropertyLookup.Add(actionID, actionFieldValues);
                }

                // Children are visited before the next sibling, with one recursive call per node,
                // so the recursion depth grows with the length of a Next chain.
                var firstChild = actionLinkedList[nameof(IParent.FirstChild)];
                if (firstChild != null && firstChild.HasValues)
                    GenerateActionPropertyLookup(firstChild, actionPropertyLookup);

                var next = actionLinkedList[nameof(Action.Next)];
                if (next != null && next.HasValues)
                    GenerateActionPropertyLookup(next, actionPropertyLookup);
            }
            catch (Exception ex)
            {
                // An error deep in the tree is wrapped again at every enclosing level, each adding
                // its own action id; actionID is Guid.Empty when the failing node had no parseable
                // Id.
                throw new Exception($"Error storing properties for action id {actionID:D}. Message {ex.Message}. See inner exception for details.", ex);
            }
        }

        #region protect fields persistence

        /// <summary>
        /// Copies protected values from the previous actions onto the submitted actions, matched by
        /// Id, and returns warnings for new actions that arrived with the not-copied marker.
        /// previousActions supplies stored values, actions is the raw submitted JSON and
        /// actionLinkedList is its deserialized form, which is modified in place.
        /// </summary>
        private static List<string> UpdateProtectedFields(string previousActions, string actions, Action actionLinkedList)
        {
            var messages = new List<string>();

            // Without previous actions nothing can be restored, so submitted values stay as they
            // are and no warnings are produced.
            if (string.IsNullOrEmpty(previousActions))
                return messages;

            var previousActionLinkedList = ActionSerializer.Deserialize(previousActions);
            var seralisedActionPropertyLookup = new Dictionary<Guid, Dictionary<string, object>>();
            // Built from the raw submitted JSON so that each action's submitted fields, including
            // the "_*" flags, can be read by name.
            GenerateActionPropertyLookup(actions, seralisedActionPropertyLookup);


            SteppingUtilities.Visit(actionLinkedList, currentAction =>
                {
                    var protectedProperties = currentAction.GetProtectedProperties();

                    // Actions with no protected properties pass through unchanged and are never
                    // given to UpdatePrivateProperties.
                    if (protectedProperties.Count < 1)
                        return true;

                    // An empty Id, or one absent from the previous actions, marks the action as
                    // new, with no stored value to restore.
                    var previousAction = currentAction.Id == Guid.Empty ? null : SteppingUtilities.GetAction(previousActionLinkedList, currentAction.Id);

                    if (previousAction == null)
                    {
                        foreach (var infoColl in protectedProperties)
                        {
                            var currentValue = infoColl.GetValue(currentAction);
                            // New actions are only checked for the not-copied marker, one warning
                            // per protected property holding it; their values are otherwise left
                            // as submitted.
                            if (currentValue != null && currentValue.ToString() == "_ʘʘ_(Not Copied)_ʘʘ_")
                            {
                                //the client is not allowed to copy password fields during clone.
                                var actionName = currentAction.NameEx ?? currentAction.GetExpandedName();
                                var message =
                                    "Secure fields were omitted from the action " + actionName + 
                                    " when it was copied. Ensure that missing passwords are updated before running builds.";

                                messages.Add(message);
                            }
                        }

                        return true; 
                    }                   

                    //if we don't receive the value from the client..
                    if (!seralisedActionPropertyLookup.ContainsKey(currentAction.Id))
                    {
                        // Only the error is logged; the action keeps its submitted protected
                        // values, which are neither restored nor cleared.
                        Log.Write.Error("Updating Stage Actions", "The current action '{0}' was not found when updating protected fields! A protected value may have been lost!",
                            currentAction.SafeExpandedName());
                        return true;
                    }
                    var protectedProps = seralisedActionPropertyLookup[currentAction.Id];
                    foreach (var infoColl in protectedProperties)
                    {
                        
                        var currentValue = infoColl.GetValue(currentAction);

                        // The value is going to be passed from Web as an encrypted
                        // string.  GetDecryptedPropertyValue will decrypt it.
                        if (currentValue != null)
                        {
                            // Companion flag named after the property, e.g. Password_*; when it
                            // reads "true" in any letter case, the submitted value is kept and
                            // nothing is restored.
                            var propertyCheckBoxName = infoColl.Name + "_*";

                            var hasChecked = protectedProps.ContainsKey(propertyCheckBoxName) && string.Equals(protectedProps[propertyCheckBoxName].ToString(), "true", StringComparison.CurrentCultureIgnoreCase);

                            if (hasChecked)
                                continue;       //client intentionally overwrote password. don't decrypt the value
                        }


                        // Reached when the submitted value is null or the flag is not set; if
                        // GetDecryptedPropertyValue returns false, the submitted value stays in
                        // place.
                        try
                        {
                            string decryptedValue = null;
                            if (previousAction.GetDecryptedPropertyValue(infoColl.Name, out decryptedValue))
                            {
                                infoColl.SetValue(currentAction, decryptedValue);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Any decryption failure aborts the whole update with a
                            // ValidationException asking the user to edit that property.
                            throw new Continua.Shared.Exceptions.ValidationException($"The property '{infoColl.Name}' action '{previousAction.SafeExpandedName()}' can not be decrypted. Edit the action property before saving.<br /><br /> Details: {ex.Message}");
                        }
                    }

                    // Runs before the loop below nulls the protected properties, while the
                    // restored values are still in place.
                    currentAction.UpdatePrivateProperties();

                    //remove the serialized value (protected) because it's not the actual value!
                    foreach (var infoColl in protectedProperties)
                    {
                        infoColl.SetValue(currentAction, null);
                    }

                    return true;
                }
            );

            return messages;
        }

        /// <summary>
        /// Causes property values serialized into corresponding *Ex properties for all actions 
        /// </summary>
        public virtual void ResetPrivateActionProperties()
        {
            // Blank Actions is left as is, and a null deserialization result also leaves it
            // untouched; otherwise the list is reset and written back.
            if (string.IsNullOrWhiteSpace(Actions)) return;
            var actionLinkedList = ActionSerializer.Deserialize(Actions);
            if (actionLinkedList != null)
            {
                ActionSerializer.ResetPrivateProperties(actionLinkedList);
                Actions = ActionSerializer.Serialize(actionLinkedList);                
            }
        }

        #endregion

        /// <summary>
        /// Replaces all variable references from the specified old variable name to the specified new variable name.
        /// </summary>
        /// <param name="oldVariableName">The old variable name.</param>
        /// <param name="newVariableName">The new variable name.</param>
        public virtual int ReplaceAllVariableReferencesInActions(string oldVariableName, string newVariableName, IList<string> variablePrefixes)
        {
            //Since the node collections are lazy loaded, they may not have been loaded
            //from the database yet.  If so, there could be no references to the variable...
            if (String.IsNullOrWhiteSpace(Actions))
                return 0; 

            // Returns the total number of replacements; Actions is rewritten only when that total
            // is above zero.
            var actionLinkedList = ActionSerializer.Deserialize(Actions);
            if (actionLinkedList == null)
                return 0;

            var replacementsSum = SteppingUtilities.Visit(actionLinkedList, (action) =>
            {
                // Reflection uses the runtime type, so properties declared by specific action
                // subclasses are included.
                var properties = action.GetType().GetProperties();
                int replacements = 0;

                foreach (var coll in properties)
                {
                    var value = coll.GetValue(action, null);

                    // Only string arrays with elements and non-blank strings go on to replacement;
                    // values of any other type are skipped.
                    var valueAsArray = value as string[];
                    var isArray = valueAsArray != null;
                    if (isArray && valueAsArray.Length == 0)
                        continue;

                    string valueAsString = null;

                    if (!isArray)
                    {
                        valueAsString = value as string;
                        if (String.IsNullOrWhiteSpace(valueAsString))
                            continue;
                    }

                    // Only properties marked with PlugInPropertyAttribute are changed, and each
                    // such attribute is checked in turn.
                    var attributes = coll.GetCustomAttributes(typeof(Continua.API.PlugIns.PlugInPropertyAttribute), true).Select(ca => ((Continua.API.PlugIns.PlugInPropertyAttribute)ca));
                    foreach (Continua.API.PlugIns.PlugInPropertyAttribute attribute in attributes)
                    {
                        //If the type of options getter is a variable options getter, just replace the whole value because
                        //the value must be a variable name at that point.
                        //Possible values are a variable name or a variable reference expression(e.g. $(Variable.MajorVersion))
                        if (!isArray && typeof(VariableOptionsGetterBase).IsAssignableFrom(attribute.ValueOptionsGetterType))
                        {
                            // Whole-value path, used only for non-array values: the value is
                            // replaced only if it equals oldVariableName ignoring case, so
                            // "Version" and "VERSION" both match but "MyVersion" does not.
                            if (valueAsString.Equals(oldVariableName, StringComparison.OrdinalIgnoreCase))
                            {
                                coll.SetValue(action, newVariableName);                                
                                replacements++;
                            }
                        }
                        else if (attribute.Expandable)
                        {
                            //Otherwise, we need to search for the replacement text and replace it.
                            int newReplacements;
                            // Arrays never take the whole-value path; they are updated element by
                            // element when the property is expandable.
                            if (isArray)
                            {
                                newReplacements = ReplaceVariablesInArray(valueAsArray, oldVariableName, newVariableName, action,
                                    coll, variablePrefixes);
                                replacements += newReplacements;
                            }
                            else
                            {
                                string updatedValue;
                                // Replaces references inside the text using variablePrefixes; the
                                // property is set only when at least one occurrence changed.
                                newReplacements = VariableUtilities.ReplaceVariablesInText(valueAsString, oldVariableName,
                                    newVariableName, variablePrefixes, out updatedValue);
                                if (newReplacements > 0)
                                {
                                    coll.SetValue(action, updatedValue);
                                    replacements += newReplacements;
                                }
                            }
                        }

                    }

                }

                return replacements;

            });

            // Unchanged actions are not re-serialized, so the stored text stays exactly the same
            // when nothing matched.
            if (replacementsSum > 0)
                Actions = ActionSerializer.Serialize(actionLinkedList);

            return replacementsSum;
        }

        /// <summary>
        /// Runs the text replacement on each element of the array read from the property, writes
        /// the results into that array, and assigns it back through the setter when any element
        /// changed; returns the number of replacements.
        /// </summary>
        private static int ReplaceVariablesInArray(string[] propertyValueAsArray, string oldVariableName, string newVariableName,
            Action action, System.Reflection.PropertyInfo property, IList<string> variablePrefixes)
        {
            var replacements = 0;
            for (int i = 0; i < propertyValueAsArray.Length; i++)
            {
                int newReplacements;
                string updatedValue;
                newReplacements = VariableUtilities.ReplaceVariablesInText(propertyValueAsArray[i], oldVariableName,
                    newVariableName, variablePrefixes, out updatedValue);
                if (newReplacements > 0)
                {
                    propertyValueAsArray[i] = updatedValue;
                    replacements += newReplacements;
                }
            }

            if (replacements > 0)
            {
                property.SetValue(action, propertyValueAsArray);
            }

            return replacements;
        }

    }
}

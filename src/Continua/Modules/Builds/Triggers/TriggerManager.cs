/*
 * Validates triggers and supplies trigger plug-in descriptions for a configuration.
 * ValidateTrigger runs name, attribute and plug-in checks. For build-completed triggers it then
 * tries to expand each trigger variable and both sides of each condition with a design-time engine
 * built from the configuration, project and application variable namespaces.
 * CheckTriggerConditions evaluates those conditions at run time against a triggering build's
 * variables, and ReplaceServerProperties fills {%...%} tokens in plug-in help text from the server
 * property manager.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Continua.Common.Enums;
using Continua.Core.EntityValidation;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Querying;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Querying;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Variables;
using Expression = Continua.Shared.Expressions.Expression;

namespace Continua.Modules.Builds.Triggers
{
  public class TriggerManager : ITriggerManager
  {
    private readonly Continua.ISession _session;
    private readonly Continua.Variables.IVariableNamespaceManager _variableNamespaceManager;
    private readonly Continua.Properties.IPropertyCollectorManager _propertyCollectorManager;
    private readonly ILogger _log;
    private readonly Continua.IServerInfo _serverInfo;
    private readonly Continua.Shared.Descriptors.IAgentDescriptorCache _agentDescriptorCache;
    private readonly Continua.Modules.Builds.Agents.IServerAgentManager _serverAgentManager;
    private readonly Continua.Properties.IServerPropertyManager _serverPropertyManager;

    public TriggerManager(Continua.ISession session, Continua.Variables.IVariableNamespaceManager variableNamespaceManager,
      Continua.Properties.IPropertyCollectorManager propertyCollectorManager,
      ILogger log, Continua.IServerInfo serverInfo, Continua.Shared.Descriptors.IAgentDescriptorCache agentDescriptorCache,
      Continua.Modules.Builds.Agents.IServerAgentManager serverAgentManager, Continua.Properties.IServerPropertyManager serverPropertyManager) {
      _session = session;
      _variableNamespaceManager = variableNamespaceManager;
      _propertyCollectorManager = propertyCollectorManager;
      _log = log;
      _serverInfo = serverInfo;
      _agentDescriptorCache = agentDescriptorCache;
      _serverAgentManager = serverAgentManager;
      _serverPropertyManager = serverPropertyManager;
    }

    /// <summary>
    /// Gets trigger plug-in descriptions from a PlugInManager, using an options-getter factory
    /// built over the requested configuration.
    /// </summary>
    public IEnumerable<Continua.API.PlugIns.PlugInDescription> GetTriggerPlugIns(IConfigurationManager configurationManager, Guid configId) {
      Configuration config = configurationManager.GetConfigurationById(configId, true, true);
      var ppvogFactory = new TriggerPluginPropertyValueOptionsGetterFactory(configurationManager, config);
      return new Continua.API.PlugIns.PlugInManager<TriggerPlugIn>(ppvogFactory).GetPlugInDescriptions(true, null);
    }

    public Continua.API.PlugIns.PlugInDescription GetTriggerPlugInByName(IConfigurationManager configurationManager, Guid configId, string name) {
      Configuration config = configurationManager.GetConfigurationById(configId, true, true);
      var ppvogFactory = new TriggerPluginPropertyValueOptionsGetterFactory(configurationManager, config);
      var desc = new Continua.API.PlugIns.PlugInManager<TriggerPlugIn>(ppvogFactory).GetPlugInDescription(name, true);
      // The ChangesetAssociation property, when present, gets as its default the name of the
      // configuration's DefaultChangesetAssociation enum value.
      var associationProperty = desc.Properties.FirstOrDefault(x => x.PropertyName == "ChangesetAssociation");
      if (associationProperty != null) {
        associationProperty.Default = Enum.GetName(typeof(BuildChangesetAssociationOptions), config.DefaultChangesetAssociation);
      }

      // Only descriptions and hover text that contain "{%" go through replacement. Other text is
      // left unchanged.
      foreach (var property in desc.Properties) {
        if (!string.IsNullOrWhiteSpace(property.Description) && property.Description.Contains("{%")) {
          property.Description = ReplaceServerProperties(property.Description);
        }

        if (!string.IsNullOrWhiteSpace(property.HoverInformation) && property.HoverInformation.Contains("{%")) {
          property.HoverInformation = ReplaceServerProperties(property.HoverInformation);
        }
      }

      return desc;
    }

    /// <summary>
    ///   Replaces server properties wrapped in {% %} with their values.
    /// </summary>
    /// <returns>The value with server properties replaced.</returns>
    public string ReplaceServerProperties(string value) {
      // For "{%Mail.Host%}" the captured text is Mail.Host. SplitOnLastMatch divides it at "."
      // into the plug-in name it returns and the property it outputs, and the whole token is
      // replaced by the looked-up value.
      return _serverPropertiesRegex.Replace(value, (Match m) => {
        var match = m.Groups["prop"];
        if (!match.Success) {
          return m.Value;
        }

        var property = match.Value;
        // The pattern accepts a space, so "{% %}" matches with whitespace-only text and is left as
        // written.
        if (string.IsNullOrWhiteSpace(property)) {
          return m.Value;
        }

        var pluginName = property.SplitOnLastMatch(".", out var prop);
        return _serverPropertyManager.GetPropertyValue(pluginName, prop);
      });
    }

    /// <summary>
    ///   If the trigger is a build completed trigger, validates trigger conditions and variables are expandable.
    /// </summary>
    /// <exception cref="Continua.Shared.Exceptions.ValidationException">
    ///   if an trigger variable or condition does
    ///   not expand
    /// </exception>
    private void ValidateBuildCompletedTrigger(Trigger trigger) {
      // Triggers of any other plug-in type need no expansion checks.
      if (!(trigger.PlugIn is BuildCompletedTriggerPlugIn buildCompletedPlugIn)) {
        return;
      }

      QueryExpansionEngine engine;
      // Failures while building the engine, such as an unset configuration id or a missing project
      // or namespace, are rethrown as ValidationException with the same message.
      try {
        engine = GetDesignTimeQueryExpansionEngine(buildCompletedPlugIn);
      } catch (Exception e) {
        throw new Continua.Shared.Exceptions.ValidationException(e.Message, e);
      }

      // Errors are collected rather than thrown at once, so one exception can report every bad
      // variable and condition together.
      var expandErrorMessages = new List<string>();
      var sb = new StringBuilder();

      foreach (var triggerVariable in trigger.TriggerVariables) {
        if (triggerVariable == null) {
          continue;
        }

        string name = triggerVariable.Name;
        string value = triggerVariable.Value;
        try {
          // The expanded result is discarded. Only whether expansion throws matters.
          engine.Expand(value, true);
        } catch (Exception ex) {
          // A variable without a name is reported as "Could not expand value '...'".
          string name2 = ((name == null) ? "value" : ($"trigger variable {name} with value"));
          expandErrorMessages.Add($"Could not expand {name2} '{value}' . {ex.Message}");
        }
      }

      if (expandErrorMessages.Count > 0) {
        sb.Append("There is an error in one or more trigger variables: <ul>");
        foreach (string message in expandErrorMessages) {
          // Each message is escaped with SecurityElement.Escape because it is placed inside HTML
          // list markup.
          sb.AppendFormat("<li>{0}</li>", SecurityElement.Escape(message));
        }

        sb.Append("</ul>");
      }

      // The list is reused for conditions, but sb keeps the variables section, so the final
      // message can hold both sections.
      expandErrorMessages.Clear();
      foreach (Expression expression in trigger.TriggerConditions) {
        if (expression == null) {
          continue;
        }

        string left = expression.Left;
        string right = expression.Right;
        try {
          // Each side is tried on its own, so a condition with two bad sides yields two messages.
          engine.Expand(left, true);
        } catch (Exception ex) {
          expandErrorMessages.Add(
            $"Could not expand left side '{left}' of condition '{expression}'. {ex.Message}");
        }

        try {
          engine.Expand(right, true);
        } catch (Exception ex) {
          expandErrorMessages.Add(
            $"Could not expand right side '{right}' of condition '{expression}'. {ex.Message}");
        }
      }

      if (expandErrorMessages.Count > 0) {
        sb.Append("There is an error in one or more trigger conditions: <ul>");
        foreach (string message in expandErrorMessages) {
          sb.AppendFormat("<li>{0}</li>", SecurityElement.Escape(message));
        }

        sb.Append("</ul>");
      }

      // Throws only if at least one section was written.
      if (sb.Length > 0) {
        throw new Continua.Shared.Exceptions.ValidationException(sb.ToString());
      }
    }

    private QueryExpansionEngine GetDesignTimeQueryExpansionEngine(BuildCompletedTriggerPlugIn buildCompletedPlugIn) {
      var configId = buildCompletedPlugIn.ConfigurationId;
      // These checks run in order, and the first missing piece throws.
      // ValidateBuildCompletedTrigger converts the throw into a validation error.
      if (configId == Guid.Empty) {
        throw new ArgumentException("Configuration id is not set");
      }
      var configurationManager = _session.Resolve<IConfigurationManager>(true);
      var configuration = configurationManager.GetConfigurationById(configId, true, true);
      if (configuration == null) {
        throw new ResourceNotFoundException("Configuration not found");
      }

      var proj = configuration.Project;
      if (proj == null) {
        throw new ResourceNotFoundException("Project not found");
      }

      VariableNamespace projNamespace = proj.Variables;
      if (projNamespace == null) {
        throw new ResourceNotFoundException("Project variable namespace not found");
      }

      if (configuration.VariableNamespace == null) {
        throw new ResourceNotFoundException("Configuration variable namespace not found");
      }

      // Sets the parent chain configuration → project → application on the loaded namespace
      // objects before the engine is built from the configuration namespace.
      configuration.VariableNamespace.Parent = projNamespace;
      projNamespace.Parent = _variableNamespaceManager.GetApplicationNamespace();
      VariableNamespace ns = configuration.VariableNamespace;
      // Only repositories that are enabled and not archived go into the design-time root
      // descriptor.
      var rootDescriptor = RootDescriptorFactory.ForBuild_DesignTime(configuration.Repositories.Where(
        r => r.Enabled && !r.Archived), true, false, _propertyCollectorManager, _agentDescriptorCache, _serverAgentManager, false);
      return new QueryExpansionEngine(Stepping.Variables.Descriptors.NamespaceDescriptor.NewFromNamespace(ns, true),
        rootDescriptor, null, false, true, null);
    }

    /// <summary>
    /// At run time the engine uses the triggering build's own variables and a root descriptor built
    /// from that build and the server's host URL and name.
    /// </summary>
    private QueryExpansionEngine GetRunTimeQueryExpansionEngine(Build triggeringBuild) {
      var ns = triggeringBuild.Variables;
      var rootDescriptor =
        RootDescriptorFactory.ForBuild(triggeringBuild, _serverInfo.HostUrl, _serverInfo.HostName, null, null);
      return new QueryExpansionEngine(Stepping.Variables.Descriptors.NamespaceDescriptor.NewFromNamespace(ns, true),
        rootDescriptor, null, false, true, null);
    }

    /// <summary>
    /// Returns true with an empty message when the trigger is not build-completed, when there is no
    /// triggering build, or when there are no conditions.
    /// </summary>
    public bool CheckTriggerConditions(Trigger trigger, Build triggeringBuild, out string conditionsMessage) {
      conditionsMessage = string.Empty;
      if (!(trigger.PlugIn is BuildCompletedTriggerPlugIn) || triggeringBuild == null) {
        return true;
      }

      IList<Expression> expressions = trigger.TriggerConditions;
      if (expressions.Count == 0) {
        return true;
      }

      _log.Debug("CheckTriggerConditions", "checking {0} conditions", expressions.Count);

      QueryExpansionEngine engine = GetRunTimeQueryExpansionEngine(triggeringBuild);
      var unmetConditions = new List<string>();
      var metConditions = new List<string>();
      var evaluator = new Stepping.Expressions.ExpressionEvaluator(engine);
      // Every condition is evaluated even after one fails, so the log and the message cover all of
      // them.
      foreach (var expression in expressions) {
        Shared.Expressions.EvaluationResult eval = evaluator.Evaluate(expression);
        if (!eval.ConditionMet) {
          unmetConditions.Add(eval.FullMessage);
          _log.Debug("CheckTriggerConditions", "Condition not met : {0}", eval.FullMessage);
        }
        else {
          metConditions.Add(eval.FullMessage);
          _log.Debug("CheckTriggerConditions", "Condition met : {0}", eval.FullMessage);
        }
      }

      if (!unmetConditions.Any()) {
        _log.Debug("CheckTriggerConditions", "All conditions met, can trigger build");
        return true;
      }

      _log.Debug("CheckTriggerConditions", "conditions not met, cannot trigger build");

      // The unmet list is non-empty here. One unmet condition gives its message alone, and two or
      // more are joined by newlines.
      conditionsMessage = unmetConditions.Count() == 1
        ? unmetConditions.First()
        : string.Join(Environment.NewLine, unmetConditions.Count != 0 ? unmetConditions : new List<string> { string.Empty });

      return false;
    }

    /// <summary>
    /// Checks run in this order, and the first failure throws: name present, plug-in present, name
    /// unused, attribute validation, plug-in framework validation, the plug-in's own Validate, then
    /// the build-completed expansion checks.
    /// </summary>
    public void ValidateTrigger(Trigger trigger) {
      if (string.IsNullOrEmpty(trigger.Name)) {
        throw new Continua.Shared.Exceptions.ValidationException("Trigger name is required.");
      }

      if (trigger.PlugIn == null) {
        throw new Continua.Shared.Exceptions.ValidationException("A trigger type must be provided.");
      }

      TriggerNameExists(trigger);

      Validation.ValidateOrThrow(trigger);

      TriggerPlugIn triggerPlugin = trigger.PlugIn;
      Continua.API.PlugIns.PluginValidation<TriggerPlugIn>.Validate(triggerPlugin, null);
      try {
        triggerPlugin.Validate();
      }
      catch (Continua.API.Exceptions.ValidationException validationException) {
        // An API ValidationException from the plug-in becomes the shared ValidationException, with
        // its message escaped like the other messages here.
        throw new Continua.Shared.Exceptions.ValidationException(SecurityElement.Escape(validationException.Message), validationException);
      }

      ValidateBuildCompletedTrigger(trigger);
    }

    private void TriggerNameExists(Trigger trigger) {
      // Counts triggers in the same configuration that have the same name and are not archived.
      // The trigger's own Id is excluded, so saving an existing trigger again does not clash with
      // itself.
      int sameNameCount = _session.Database.Query<Trigger>(true, null, 0, false)
        .Count(x => x.Name == trigger.Name && x.Configuration.Id == trigger.Configuration.Id && x.Id != trigger.Id &&
                    !x.Archived);
      if (sameNameCount > 0) {
        throw new Continua.Shared.Exceptions.ValidationException("The trigger name is in use.");
      }
    }

    /// <summary>
    /// Matches "{%", then one or more characters other than "%" captured as prop, then "%}". "{%%}"
    /// does not match. The compiled instance is static and shared by all managers.
    /// </summary>
    private static readonly Regex _serverPropertiesRegex = new Regex(@"\{\%(?<prop>[^\%]+)\%\}", RegexOptions.Compiled);

  }
}

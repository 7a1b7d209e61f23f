using Continua.API.PlugIns;
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Plugins.DTO;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Continua.Modules.Builds.ImportExport.Export
{
  public partial class ExportModelConverter
  {
    private object? ToDynamicModel(IPlugIn plugIn,
      Dictionary<Guid, string>? repositoryNameDictionary = null,
      Dictionary<Guid, string>? configurationFullNameDictionary = null,
      Dictionary<Guid, string>? stageDefinitionNameDictionary = null)
    {
      dynamic model = new ExpandoObject();

      var plugInManager = new PlugInManager<IPlugIn>();

      Type plugInType = plugIn.GetType();

      PlugInDescription? plugInDescription;
      // Descriptions are cached per type full name; a cached null counts as missing and is
      // rebuilt.
      if (!_typePlugInDescriptionDictionary.ContainsKey(plugInType.FullName) || (plugInDescription = _typePlugInDescriptionDictionary[plugInType.FullName]) == null)
      {
        plugInDescription = plugInManager.GetPlugInDescriptionFromInstance(plugIn);
        _typePlugInDescriptionDictionary[plugInType.FullName] = plugInDescription;
      }

      IPlugIn? defaultPlugInInstance = null;


      // The default instance is only built when defaults are suppressed; staying null below
      // signals that every converted property is emitted unfiltered.
      if (!_emitDefaults)
      {
        // Default instances are cached per type the same way as descriptions, so each plugin type
        // is constructed at most once per converter.
        if (!_typePlugInDefaultInstanceDictionary.ContainsKey(plugInType.FullName) || (defaultPlugInInstance = _typePlugInDefaultInstanceDictionary[plugInType.FullName]) == null)
        {
          defaultPlugInInstance = plugInManager.CreateDefaultInstance(plugInType);
          _typePlugInDefaultInstanceDictionary[plugInType.FullName] = defaultPlugInInstance;
        }
      }

      model.Name = plugInDescription.Name;

      model.Properties = new ExpandoObject();
      var dict = (IDictionary<string, object>)model.Properties;

      var convertedPlugInProperties = new Dictionary<string, string?>();
      foreach(var prop in plugInDescription.Properties)
      {
        var propertyName = prop.PropertyName;
        var propertyInfo = plugInType.GetProperty(propertyName);

        if (propertyInfo.PropertyType == typeof(Guid))
        {
          //It's a Guid referencing another object (like a repository, a directory, etc.)
          //Find the correct name of the referenced object and store it in the plugin properties to make an easier to use export

          var guidValue = propertyInfo.GetValue(plugIn, null) as Guid?;

          //Convert property name and value to the ones for a reference by name
          var resultReferenceByName = GetNameForIdProperty(prop, guidValue.Value, repositoryNameDictionary, configurationFullNameDictionary, stageDefinitionNameDictionary);
          // When no name is found the Guid property is left out of the converted set entirely, so
          // it is neither exported nor compared against defaults.
          if (!string.IsNullOrWhiteSpace(resultReferenceByName.Item1)) //if can't find name, then don't change anything
          {
            propertyName = resultReferenceByName.Item1;

            // The first property that maps to a given reference name wins; later ones with the
            // same name are ignored.
            if (!convertedPlugInProperties.ContainsKey(propertyName))
            {
              convertedPlugInProperties[propertyName] = resultReferenceByName.Item2;
            }
          }
        }
        else
        {
          // A key already filled by a reference-by-name conversion is not overwritten by a plain
          // property of the same name.
          if (!convertedPlugInProperties.ContainsKey(propertyName))
          {
            string stringValue;
            if (plugIn.GetEncryptedPropertyValue(propertyName, out string encryptedValue))
            {
              if (!_includeEncryptedSensitiveVariables)
              {
                convertedPlugInProperties[propertyName] = null;
                continue;
              }

              // From point of view of this exporter, the value is encrypted so the correct way to store it is
              // wrapped within the secret tag so that importer can correctly recognize value as encrypted and
              // won't encrypt it again.
              //
              // There is the chance that value can be unspecified, but we won't be able to tell if it is such
              // by examining the value as it is encrypted, hence let's always embed it in secret tag.
              //
              // NOTE the _ʘʘ_ we will use here are basically tag markup symbols 'ʘ'.
              //
              // An alternative way of resolving this is by making plugin property info a bit more complex and
              // tell whether value is supposed to be encrypted or not. Keeping it simple here.
              stringValue = !string.IsNullOrEmpty(encryptedValue) ? $"_ʘʘ_{encryptedValue}_ʘʘ_" : encryptedValue;
            }
            else
            {
              var propValue = propertyInfo.GetValue(plugIn, null);
              stringValue = plugInManager.ConvertToStringForExport(propValue, propertyInfo.PropertyType, prop.Type, prop.Validation);

              Log.Write.Debug(
                "Plugin Model Converter",
                $"Plugin: {plugInDescription.Name} - Property Name: {propertyName} - Enum Type: {prop.Type} - Type: {propertyInfo.PropertyType} - IsEnum: {propertyInfo.PropertyType.IsEnum} - Value: {propValue ?? "(null)"} - Value As String: {stringValue ?? "(null)"}");
            }
            
            convertedPlugInProperties[propertyName] = stringValue;
          }
        }
      }

      //If no default instance then we aren't removed Properties that are considered default.
      if (defaultPlugInInstance == null)
      {
        foreach (string key in convertedPlugInProperties.Keys)
          dict[key] = convertedPlugInProperties[key];
        return model;
      }

      //Remove from Properties any properties whose visibility rules are not met
      var propertyDescriptions = new List<PlugInPropertyDescription>(plugInDescription.Properties);
      foreach (var prop in propertyDescriptions)
      {
        string propertyName = prop.PropertyName;
        var validationRules = prop.VisibilityRules;
        var visibilityRuleEvaluationType = prop.VisibilityRuleEvaluationType;

        // AND starts as visible and flips to false on the first failing rule; OR starts as hidden
        // and flips to true on the first passing rule. With no rules at all, AND leaves the
        // property visible and OR removes it.
        bool resultTreatedAsVisible = visibilityRuleEvaluationType == PlugInPropertyRuleEvaluationType.And;

        foreach (var validationRule in validationRules)
        {
          // Rules are checked against the converted strings, not the raw property values, so a
          // rule naming a Guid property sees the reference-by-name key only if the name was
          // resolved under the same key.
          string? value = convertedPlugInProperties.ContainsKey(validationRule.Name) ? convertedPlugInProperties[validationRule.Name] : null;

          bool valueIsTag = validationRule.UseTag; //if the validatio rule's value is a Tag , we treat this as valid regardless

          if (valueIsTag || validationRule.IsValid(value))
          {
            if (visibilityRuleEvaluationType == PlugInPropertyRuleEvaluationType.Or)
            {
              //Don't need to check anymore and we found at least one rule that is true and we are using OR semantics in rule evaluation
              resultTreatedAsVisible = true;
              break;
            }
          }
          else
          {
            if (visibilityRuleEvaluationType == PlugInPropertyRuleEvaluationType.And)
            {
              //Don't need to check anymore and we found at least one rule that is false and we are using AND semantics in rule evaluation
              resultTreatedAsVisible = false;
              break;
            }
          }
        }

        if (!resultTreatedAsVisible)
        {
          convertedPlugInProperties.Remove(propertyName);
        }
      }

      //Remove from Properties list any properties with default values
      var propertyDescriptions2 = new List<PlugInPropertyDescription>(plugInDescription.Properties);
      foreach (var prop in propertyDescriptions2)
      {
        string propertyName = prop.PropertyName;
        var propertyInfo = plugInType.GetProperty(propertyName);

        if (convertedPlugInProperties.ContainsKey(propertyName))
        {
          var initialValue = convertedPlugInProperties[propertyName];
          string? defaultValue;

          // An encrypted default is used as stored, without the secret wrapping added to exported
          // values, so a wrapped export never matches it by plain text.
          if (defaultPlugInInstance.GetEncryptedPropertyValue(propertyName, out string? encryptedDefaultValue))
          {
            defaultValue = encryptedDefaultValue;
            // With secrets excluded, the exported value was set to null above, so a null default
            // lets the comparison drop it.
            if (!_includeEncryptedSensitiveVariables)
              defaultValue = null;
          }
          else
          {
            object? propertyDefaultValue = propertyInfo.GetValue(defaultPlugInInstance, null);
            try
            {
              defaultValue = plugInManager.ConvertToStringForExport(propertyDefaultValue, propertyInfo.PropertyType, prop.Type, prop.Validation);
              
              Log.Write.Debug(
                "Plugin Model Converter",
                $"Plugin: {plugInDescription.Name} - Property Name: {propertyName} - Enum Type: {prop.Type} - Type: {propertyInfo.PropertyType} - IsEnum: {propertyInfo.PropertyType.IsEnum} - Default Value: {propertyDefaultValue ?? "(null)"} - Default Value As String: {defaultValue ?? "(null)"}");
            }
            catch (Exception e)
            {
              Log.Write.Error(
                "Plugin Model Converter",
                $"Error while getting default value for plugin '{plugInDescription.Name}' - Property Name: {propertyName} - Type: {propertyInfo.PropertyType} - IsEnum: {propertyInfo.PropertyType.IsEnum} - Value: {propertyDefaultValue ?? "(null)"}. Details: {e.ToDetailedString()}");
              // The error is logged with the property details and then rethrown, so a default that
              // cannot be converted stops the export of this plugin.
              throw;
            }
          }
          
          // Comparing the exported string forms means a value is dropped only when it would
          // serialize the same way as a fresh default instance.
          if(IsEquivalentText(initialValue, defaultValue))
          {
            convertedPlugInProperties.Remove(propertyName);
          }
        }
      }

      //Set significant plugin properties as in the model
      foreach (string key in convertedPlugInProperties.Keys)
        dict[key] = convertedPlugInProperties[key];

      return model;
    }

    /// <summary>
    /// Returns null for a missing handler, a handler without a plugin, or an archived handler, so
    /// callers can filter those out.
    /// </summary>
    private object? ToDynamicModel(BuildEventHandler buildEventHandler,
      Dictionary<Guid, string>? repositoryNameDictionary,
      Dictionary<Guid, string>? stageDefinitionNameDictionary)
    {
      if (buildEventHandler?.PlugIn == null || buildEventHandler.Archived)
        return null;

      dynamic model = new ExpandoObject();

      // One default handler is created lazily and reused as the baseline for Enabled and RunOrder
      // comparisons.
      _defaultBuildEventHandler ??= new BuildEventHandler();

      BuildEventHandler? defaultBuildEventHandler = _defaultBuildEventHandler; //local var so can compare

      if (_emitDefaults || (buildEventHandler.Enabled != defaultBuildEventHandler?.Enabled))
        model.Enabled = buildEventHandler.Enabled;
      model.Name = buildEventHandler.Name;
      IPlugIn plugIn = buildEventHandler.PlugIn;
      // Handlers have no configuration references, so no configuration name map is passed to the
      // plugin conversion.
      model.PlugIn = ToDynamicModel(plugIn, repositoryNameDictionary, null, stageDefinitionNameDictionary);
      if (_emitDefaults || (buildEventHandler.RunOrder != defaultBuildEventHandler.RunOrder))
        model.RunOrder = buildEventHandler.RunOrder;
      // Conditions are written when defaults are emitted or when the list has entries; null
      // condition models are filtered out of the list.
      if (_emitDefaults || !buildEventHandler.BuildEventConditions.IsNullOrEmpty())
        model.BuildEventConditions = buildEventHandler.BuildEventConditions
        .Select(x => (object)ToDynamicModel(x))
          .Where(x => x != null).ToList();
      return model;
    }
  }
}

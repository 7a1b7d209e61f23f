/*
 * Describes property collectors and wires up their plug-in types. A PropertyCollectorDefinition
 * bundles an id, namespace, description and run-on target with a current plug-in and an optional
 * earlier one. The first time each of its string properties is read, it turns the matching plug-in
 * into XML through PluginXMLSerializer and keeps the result. PropertyCollectorIdAttribute lets a
 * field carry a collector GUID, PropertyCollectorPlugInRegistration hands six plug-in types to
 * TypeRegistry, and ToDisplayString renders a run-on value as text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using Alphaleonis.Win32;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.DTO;
using Continua.Plugins.DTO;
using Continua.Shared.Configuration;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensibility;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Microsoft.Win32;

namespace Continua.Shared.PropertyCollectors
{
public class PropertyCollectorDefinition
{
    /// <summary>
    /// Cache for PlugInString; once filled it is returned as is, so assigning a new PlugIn
    /// afterwards does not change the serialized text.
    /// </summary>
    private string _plugInString;
    /// <summary>
    /// Cache for OriginalPlugInString, filled only when OriginalPlugIn is non-null.
    /// </summary>
    private string _originalPlugInString;
    public PropertyCollectorDefinition(Guid id, string @namespace, string description, PropertyCollectorPlugIn plugIn,
        PropertyCollectorRunOn runon = PropertyCollectorRunOn.Agent, PropertyCollectorPlugIn originalPlugIn = null, bool replaceExisting = false)
    {
        Id = id;
        Namespace = @namespace;
        Description = description;
        PlugIn = plugIn;
        RunOn = runon;
        OriginalPlugIn = originalPlugIn;
        ReplaceExisting = replaceExisting;
    }
    public Guid                    Id               { get; set; }
    public string                  Namespace        { get; set; }
    public string                  Description      { get; set; }
    public PropertyCollectorRunOn  RunOn            { get; set; }
    public PropertyCollectorPlugIn PlugIn           { get; set; }
    public PropertyCollectorPlugIn OriginalPlugIn   { get; set; }
    public bool                    ReplaceExisting  { get; set; }
    public string                  PlugInString
    {
        get
        {
            if (_plugInString != null)
            {
                return _plugInString;
            }
            _plugInString = PluginXMLSerializer<PropertyCollectorPlugIn>.Serialize(PlugIn);
            return _plugInString;
        }
    }
    public string OriginalPlugInString
    {
        get {   if (_originalPlugInString != null)
                {
                    return _originalPlugInString;
                }
                // A null OriginalPlugIn yields null and leaves the cache empty, so an
                // OriginalPlugIn assigned later is still serialized on the next read.
                if (OriginalPlugIn == null)
                {
                    _originalPlugInString = null;
                }
                else
                {
                    _originalPlugInString = PluginXMLSerializer<PropertyCollectorPlugIn>.Serialize(OriginalPlugIn);
                } 
                return _originalPlugInString;
        }
    }
}


[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
public sealed class PropertyCollectorIdAttribute : Attribute
{
    public PropertyCollectorIdAttribute(Guid id)
    {
        Id = id;
    }
    public PropertyCollectorIdAttribute(string id)
    {
        // new Guid(string) throws FormatException for text not in a GUID format and
        // ArgumentNullException for null.
        Id = new Guid(id);
    }

    public Guid Id { get; set; }
}

public static class PropertyCollectorPlugInRegistration
{
    /// <summary>
    /// Only the six editable collector types are named here; the non-editable ones reach XML
    /// serialization through XmlInclude on their base class.
    /// </summary>
    public static void Register()
    {
        TypeRegistry<PropertyCollectorPlugIn>.Register<FileVersionPlugIn>();
        TypeRegistry<PropertyCollectorPlugIn>.Register<PathFinderPlugIn>();
        TypeRegistry<PropertyCollectorPlugIn>.Register<RegistryKeyFinderPlugIn>();
        TypeRegistry<PropertyCollectorPlugIn>.Register<EnvironmentVariablePlugIn>();
        TypeRegistry<PropertyCollectorPlugIn>.Register<PathAccessPlugIn>();
        TypeRegistry<PropertyCollectorPlugIn>.Register<PathExistsPlugIn>();
    }
}

public static class PropertyCollectorRunOnExtensions
{
    public static string ToDisplayString(this PropertyCollectorRunOn value)
    {
        switch (value)
        {
            case PropertyCollectorRunOn.Agent:
                return PropertyCollectorRunOn.Agent.ToString();
            case PropertyCollectorRunOn.Server:
                return PropertyCollectorRunOn.Server.ToString();
            // Any other value is shown as the two names joined, "Server, Agent", in that order.
            default:
                return $"{PropertyCollectorRunOn.Server}, {PropertyCollectorRunOn.Agent}";
        }
    }
}
}

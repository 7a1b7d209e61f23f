/*
 * Builds a nuget.exe push command line for one package and stores the server and symbol server API
 * keys encrypted, showing only a mask publicly. UpdatePrivateProperties, also run from
 * OnDeserialized, encrypts a newly entered key from a backing field into the matching Private
 * property. SetProtectedProperties decrypts the Private properties back into the backing fields,
 * and GetCommandLine decrypts them again when it runs. GetCommandLine expands and anchors the
 * package path and adds key, source, timeout and buffering arguments. It adds symbol, service
 * endpoint and duplicate options only when the NuGet version checks pass, and creates a missing
 * local or UNC source folder first.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions
{
  [DataContract]
  [PlugIn("Package Managers", "NuGet Push", DefaultInstanceName = "NuGet Push [${Package}]", HelpUrlKey = "NuGetPushActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
  [PlugInGroupOrder("Settings", 1)]
  [PlugInGroupOrder("Options", 2)]
  [PlugInGroupOrder("Environment", 3)]
  public class NuGetPushAction : NuGetActionBase
  {
    /// <summary>
    /// Holds the plain-text key as entered, or as decrypted by SetProtectedProperties; the APIKey
    /// getter returns it only when it is null or the '(Not Copied)' marker string.
    /// </summary>
    private string _apikey = null;
    [DataMember]
    [PlugInProperty("Settings", "Package", Order = 1, IsRequired = true, Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the path to the package.", PlaceHolderText = "$Workspace$\\nuget_output\\package.nupkg")]
    public string Package { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "API Key", Order = 2, Type = PlugInPropertyType.Password, Expandable = true, Description = "The API key for the server. It's recommended you put this value in a variable. If left blank, then any key specified in the config file will be used. ", PlaceHolderText = "29ab48e3-c3dd-90cd-a944-93c1ad63e892")]

    public string APIKey
    {
      // A real key reads back as ten asterisks, so displaying or serializing the property exposes
      // only the mask; null and the not-copied marker pass through unchanged.
      get => _apikey == null || _apikey == "_ʘʘ_(Not Copied)_ʘʘ_" ? _apikey : "**********";
      set => _apikey = value;
    }

    /// <summary>
    /// Encrypted form of the API key; GetCommandLine decrypts this value and
    /// GetEncryptedPropertyValue returns it as stored.
    /// </summary>
    [DataMember]
    [PrivateField]
    public string PrivateAPIKey { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "Source", Order = 2, Type = PlugInPropertyType.Text, Group = "Settings", Expandable = true, Description = "Specify the URL for the server to push to. If not specified, the action will fail, unless the DefaultPushSource value is set in the NuGet config file. [-Source]", HoverInformation = "Note that you can specify UNC or local folder, in which case the package is simply copied there rather than being pushed using HTTP.", PlaceHolderText = "http://www.myserver.com/nuget")]
    public string SourceServer { get; set; }

    /// <summary>
    /// The version pattern matches tags starting 1 or 2, a bare 3, or 3.0 to 3.4. For example,
    /// '3.4.4' matches while '3.5.0' and '3.40' do not; GetCommandLine emits -NoSymbols only once
    /// the 3.5 version check passes.
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "Exclude symbols", Order = 3, Group = "Settings", Description = "If this option is ticked, any existing symbols package will not be pushed to a symbol server. [-NoSymbols]",
       Type = PlugInPropertyType.Boolean,
       Default = "False")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^(?:[12](?:\..*)?|3(?:\.[0-4](?:\..*)?)?)$", UseTag = true)]
    public bool NoSymbols { get; set; }

    [DataMember]
    [PlugInProperty("Settings", "Symbol Server", Order = 4, Group = "Settings", Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the symbol server URL. If not specified, nuget.smbsrc.net is used when pushing to nuget.org. [-SymbolSource]")]
    [VisibilityRule("NoSymbols", PlugInRuleOperator.EqualTo, "False")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^(?:[12](?:\..*)?|3(?:\.[0-4](?:\..*)?)?)$", UseTag = true)]
    public string SymbolSource { get; set; }

    /// <summary>
    /// Same masked pattern as _apikey, for the symbol server key that pairs with
    /// PrivateSymbolApiKey.
    /// </summary>
    private string _symbolApikey = null;
    [DataMember]
    [PlugInProperty("Settings", "Symbol API Key", Order = 5, Group = "Settings", Type = PlugInPropertyType.Password, Expandable = true, Description = "The API key for the symbol server. It's recommended you put this value in a variable. [-SymbolApiKey]", PlaceHolderText = "29ab48e3-c3dd-90cd-a944-93c1ad63e892")]
    [VisibilityRule("NoSymbols", PlugInRuleOperator.EqualTo, "False")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^(?:[12](?:\..*)?|3(?:\.[0-4](?:\..*)?)?)$", UseTag = true)]
    public string SymbolApiKey
    {
      get => _symbolApikey == null || _symbolApikey == "_ʘʘ_(Not Copied)_ʘʘ_" ? _symbolApikey : "**********";
      set => _symbolApikey = value;
    }

    [DataMember]
    [PrivateField]
    public string PrivateSymbolApiKey { get; set; }

    /// <summary>
    /// This pattern matches tags 1 through 4 and 5.0 or 5.1; the -SkipDuplicate switch itself is
    /// emitted only after both the 4.7 and 5.2 version checks pass.
    /// </summary>
    [DataMember]
    [PlugInProperty("Options", "Skip duplicate packages", Order = 6, Group = "Settings", Description = "If a package and version already exists, skip it and continue with the next package in the push, if any. [-SkipDuplicate]",
       Type = PlugInPropertyType.Boolean,
       Default = "False")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^(?:[1-4](?:\..*)?|5(?:\.[01](?:\..*)?)?)$", UseTag = true)]
    public bool SkipDuplicate { get; set; }

    /// <summary>
    /// The pattern matches tags 1 to 3 and 4.0 to 4.6; -NoServiceEndpoint is emitted only after the
    /// 4.7 check passes.
    /// </summary>
    [DataMember]
    [PlugInProperty("Options", "No service endpoint", Order = 7, Group = "Settings", Description = "Don't append 'api/v2/packages' to the source URL. [-NoServiceEndpoint]",
       Type = PlugInPropertyType.Boolean,
       Default = "False")]
    [VisibilityRule("NugetVersion", PlugInRuleOperator.MatchesRegEx, @"^(?:[1-3](?:\..*)?|4(?:\.[0-6](?:\..*)?)?)$", UseTag = true)]
    public bool NoServiceEndpoint { get; set; }

    [DataMember]
    [PlugInProperty("Options", "Disable buffering", Order = 8, Group = "Settings", Description = "Disables buffering when pushing to an HTTP(s) server to decrease memory usage. [-DisableBuffering]",
       Type = PlugInPropertyType.Boolean,
       Default = "False")]
    public bool DisableBuffering { get; set; }

    [DataMember]
    [PlugInProperty("Options", "Timeout (in seconds)", Order = 1,
        Type = PlugInPropertyType.Numeric)]
    public override int TimeoutInSeconds { get; set; }

    /// <summary>
    /// Free text so it can hold an expression; GetCommandLine uses it only when it parses as a
    /// positive integer.
    /// </summary>
    [DataMember]
    [PlugInProperty("Settings", "Timeout", Order = 1, Validation = PluginValidationType.ExpandablePositiveIntegerOr0, Group = "Options", Type = PlugInPropertyType.Text, UseSmallInputBox = true, Description = "Specifies the timeout for pushing to a server in seconds. Leave blank or zero to default to 300 seconds (5 minutes). [-Timeout]", Default = "0")]
    public string Timeout { get; set; }

    /// <summary>
    /// Gets the command line.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <returns></returns>
    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
    {
      var arguments = new ProcessArguments();

      arguments.Add("push");

      // The package path is expanded and then anchored to the workspace, so a relative value such
      // as 'out\a.nupkg' resolves against the workspace; GetWorkingDirectory repeats the same two
      // steps to find its folder.
      string package = context.AnchorPathToWorkspace(context.ExpandSafeString(Package, "Package"));
      arguments.Add(package, QuoteType.On);

      string apiKey;
      try
      {
        // The key is decrypted from PrivateAPIKey rather than read from APIKey, which would only
        // give the mask; the decrypted text is then expanded, so it may refer to a variable.
        apiKey = context.ExpandSafeString(StringExtensions.Decrypt(PrivateAPIKey), null);
      }
      catch
      {
        // Any decryption or expansion failure becomes a SteppingException naming the field,
        // carrying neither the key text nor the original exception.
        throw new SteppingException("Error expanding API Key");
      }

      // The key goes in as a positional argument straight after the package path.
      arguments.Add(apiKey, QuoteType.On, true);

      // Global arguments from the base class come after the positional package and key and before
      // the push-specific switches.
      AddGlobalCommandLineArguments(context, arguments);

      // Value goes onto the command line, and MaskedValue is passed alongside it as its masked
      // form.
      MaskedString sourceServer = context.ExpandStringWithMask(SourceServer, "Source");

      if (!string.IsNullOrWhiteSpace(sourceServer.Value))
      {
        // Trimmed before it is used both as the -Source argument and for the local-folder check,
        // so surrounding spaces do not upset the URI parse or the path lookup.
        string sourceServerValue = sourceServer.Value.Trim();
        arguments.AddWithValue("-Source", sourceServerValue, maskedValue: sourceServer.MaskedValue, quote: QuoteType.On);
        CreateDirectoryIfSourceIsLocal(context, sourceServerValue);
      }

      int timeout;
      // Timeout is parsed as stored, without expansion. For example, '300' adds -Timeout 300,
      // while blank, '0', negative or non-numeric text adds nothing and leaves NuGet's own
      // default.
      if (int.TryParse(Timeout, out timeout) && timeout > 0)
      {
        arguments.AddWithValue("-Timeout", timeout.ToString());
      }

      if (DisableBuffering)
      {
        arguments.Add("-DisableBuffering");
      }

      // All symbol options sit inside this 3.5 check, so on older versions NoSymbols, SymbolSource
      // and SymbolApiKey have no effect.
      if (CheckVersionGreaterThanOrEqualTo("3.5"))
      {
        if (NoSymbols)
        {
          arguments.Add("-NoSymbols");
        }

        MaskedString symbolServer = context.ExpandStringWithMask(SymbolSource, "Symbol Server");
        if (!string.IsNullOrWhiteSpace(symbolServer.Value))
        {
          arguments.AddWithValue("-SymbolSource", symbolServer.Value, maskedValue: symbolServer.MaskedValue, quote: QuoteType.On);
        }

        string symbolApiKey;
        try
        {
          // As with the main key, the encrypted PrivateSymbolApiKey is decrypted and expanded; a
          // blank result adds no -SymbolApiKey.
          symbolApiKey = context.ExpandSafeString(StringExtensions.Decrypt(PrivateSymbolApiKey), null);
        }
        catch
        {
          throw new SteppingException("Error expanding Symbol API Key");
        }

        if (!string.IsNullOrWhiteSpace(symbolApiKey))
        {
          arguments.AddWithValue("-SymbolApiKey", symbolApiKey, QuoteType.On, true);
        }

        // Nested inside the 3.5 check, so both switches also need the 4.7 check to pass, and
        // -SkipDuplicate additionally needs 5.2.
        if (CheckVersionGreaterThanOrEqualTo("4.7"))
        {
          if (NoServiceEndpoint)
          {
            arguments.Add("-NoServiceEndpoint");
          }

          if (SkipDuplicate && CheckVersionGreaterThanOrEqualTo("5.2"))
          {
            arguments.Add("-SkipDuplicate");
          }
        }
      }

      return (arguments);
    }

    private static void CreateDirectoryIfSourceIsLocal(IBuildSteppingContext context, string sourceServer)
    {
      if (Uri.TryCreate(sourceServer, UriKind.RelativeOrAbsolute, out Uri uri) != true) return;
      if (uri.IsAbsoluteUri != true || uri.IsFile != true) return;

      if (File.Exists(sourceServer) == true)
      {
        context.SendLogMessage(new Message(MessageStatusType.Warning, $"Warning: The Source '{sourceServer}' is an existing file."));
        return;
      }

      if (Directory.Exists(sourceServer) == true)
      {
        return;
      }

      try
      {
        Directory.CreateDirectory(sourceServer);
        context.SendLogMessage(new Message(MessageStatusType.Success, $"Created Source folder '{sourceServer}'"));
      }
      catch (Exception ex)
      {
        context.SendLogMessage(new Message(MessageStatusType.Warning, $"Warning: Could not create Source folder '{sourceServer}': {ex.Message}"));
      }
    }

    /// <summary>
    /// Gets the working directory.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <returns></returns>
    protected override string GetWorkingDirectory(IBuildSteppingContext context)
    {
      // Runs nuget.exe from the folder holding the package, using the same expand-and-anchor steps
      // as GetCommandLine.
      return Path.GetDirectoryName(context.AnchorPathToWorkspace(context.ExpandSafeString(Package, "Package")));
    }

    /// <summary>
    /// Sets the protected properties.
    /// </summary>
    public override void SetProtectedProperties()
    {
      // Loads the decrypted keys into the backing fields, which the APIKey and SymbolApiKey
      // getters still report as the mask; a null Private value leaves its field null.
      _apikey = PrivateAPIKey == null ? null : PrivateAPIKey.TryDecrypt();
      _symbolApikey = PrivateSymbolApiKey == null ? null : PrivateSymbolApiKey.TryDecrypt();
    }

    /// <summary>
    /// Updates the private properties.
    /// </summary>
    public override void UpdatePrivateProperties()
    {
      // Only a newly entered key is re-encrypted; null, the ten-asterisk mask and the not-copied
      // marker leave PrivateAPIKey as it was. For example, a deserialized mask keeps the existing
      // encrypted key, while 'abc123' replaces it with the encryption of 'abc123'.
      if (_apikey != null && _apikey != "**********" && _apikey != "_ʘʘ_(Not Copied)_ʘʘ_")
        PrivateAPIKey = _apikey.Encrypt();

      // Same rule for the symbol server key and PrivateSymbolApiKey.
      if (_symbolApikey != null && _symbolApikey != "**********" && _symbolApikey != "_ʘʘ_(Not Copied)_ʘʘ_")
        PrivateSymbolApiKey = _symbolApikey.Encrypt();
    }

    /// <summary>
    /// Gets the property value, encrypted.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="value">The value.</param>
    /// <returns>
    ///   <c>true</c> if this was a valid request; otherwise <c>false</c>.
    /// </returns>
    public override bool GetEncryptedPropertyValue(string propertyName, out string value)
    {
      // Names are compared ignoring case, so 'apikey' also returns the stored encrypted value; any
      // other name goes to the base class.
      if (propertyName.Equals("APIKey", StringComparison.OrdinalIgnoreCase))
      {
        value = PrivateAPIKey;
        return true;
      }
      else if (propertyName.Equals("SymbolApiKey", StringComparison.OrdinalIgnoreCase))
      {
        value = PrivateSymbolApiKey;
        return true;
      }

      return base.GetEncryptedPropertyValue(propertyName, out value);
    }

    /// <summary>
    /// Sets the property value, encrypting it if it's a protected field.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    /// <param name="value">The value.</param>
    /// <returns>
    ///   <c>true</c> if this was a valid request; otherwise <c>false</c>.
    /// </returns>
    public override bool SetProtectedPropertyValue(string propertyName, string value)
    {
      if (propertyName.Equals("APIKey", StringComparison.OrdinalIgnoreCase))
      {
        // The not-copied marker is refused with false and the stored encrypted key is kept; any
        // other value is encrypted straight into the Private property without touching the backing
        // field.
        if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
          return false;

        PrivateAPIKey = value.Encrypt();
        return true;
      }
      else if (propertyName.Equals("SymbolApiKey", StringComparison.OrdinalIgnoreCase))
      {
        if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
          return false;

        PrivateSymbolApiKey = value.Encrypt();
        return true;
      }

      return base.SetProtectedPropertyValue(propertyName, value);
    }

    /// <summary>
    /// Called after deserialized.
    /// </summary>
    public override void OnDeserialized()
    {
      // After loading, a plain key that arrived through the APIKey or SymbolApiKey setter is
      // encrypted into its Private property, while a loaded mask keeps the encrypted key already
      // there.
      UpdatePrivateProperties();
    }

    /// <summary>
    /// Validates the specified context.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <returns>true</returns>
    /// <exception cref="Continua.Shared.Exceptions.ValidationException">
    /// Package is required
    /// </exception>
    public override bool Validate(IExpansionContext context)
    {
      // Checks run on the unexpanded text, so Package is required but may be an expression; Source
      // and Symbol Server, when given, must validate as absolute URLs.
      if (string.IsNullOrWhiteSpace(Package))
      {
        throw new ValidationException("Package is required");
      }
      else
      {
        Continua.Shared.Utils.ExpressionUtils.ValidateExpressionPathField(Package, "Package", true, true);
      }

      if (!string.IsNullOrWhiteSpace(SourceServer))
      {
        Continua.Shared.Utils.ExpressionUtils.ValidateExpressionUrlField(SourceServer, "Source Server", UriKind.Absolute);
      }

      if (!string.IsNullOrWhiteSpace(SymbolSource))
      {
        Continua.Shared.Utils.ExpressionUtils.ValidateExpressionUrlField(SymbolSource, "Symbol Server", UriKind.Absolute);
      }

      return base.Validate(context);
    }
  }
}

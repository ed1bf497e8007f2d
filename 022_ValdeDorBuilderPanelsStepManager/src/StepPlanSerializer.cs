using System;
using System.IO;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
  /// <summary>
  ///   Serializes and deserializes <see cref="StepPlan" /> objects using
  ///   Newtonsoft.Json. Produces indented JSON.
  /// </summary>
  public class StepPlanSerializer : MonoBehaviour
  {
    #region Fields

    static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
    {
      Formatting = Formatting.Indented,
      NullValueHandling = NullValueHandling.Include,
      DefaultValueHandling = DefaultValueHandling.Include,
      ContractResolver = new DefaultContractResolver()
    };

    [SerializeField, TextArea( 10, 80 )]
    private string _stepPlanData;

    #endregion
    
    #region Public Methods

    internal void LogSerializedPlanData( StepPlan data )
    {
      _stepPlanData = Serialize( data );
    }
    
    /// <summary>
    /// Throws before normalizing when Version is not the current one, so a plan with an unsupported
    /// version is never written out, and Normalize below still runs on the caller's instance.
    /// </summary>
    public static string Serialize( StepPlan plan )
    {
      if ( plan.Version != StepPlanNormalizer.DEFAULT_VERSION )
      {
        throw new InvalidOperationException( $"StepPlan version {plan.Version} cannot be saved. Only version {StepPlanNormalizer.DEFAULT_VERSION} is supported." );
      }

      plan = StepPlanValidator.Normalize( plan );
      return JsonConvert.SerializeObject( plan, _serializerSettings );
    }

    public static bool TryDeserialize( string json, out StepPlan plan )
    {
      plan = default;

      if ( string.IsNullOrWhiteSpace( json ) )
      {
        return false;
      }

      // The version check reads the raw JSON first, so a file with a missing, non-integer or
      // duplicated Version is rejected before any typed deserialization takes place.
      if ( !TryValidatePersistedVersion( json, out var validationError ) )
      {
        LogUtility.LogError( $"[{nameof(StepPlanChapterRepository)}.{nameof(TryDeserialize)}()] {validationError}" );
        return false;
      }

      try
      {
        // The runtime's reader binds the plan, so version 1 files are upgraded the same way.
        return StepPlanJsonSerializer.TryDeserialize( json, out plan );
      }
      catch
      {
        LogUtility.LogError( $"[{nameof(StepPlanChapterRepository)}.{nameof(TryDeserialize)}()] Invalid JSON format." );
        return false;
      }
    }

    /// <summary>
    /// Returns true only for JSON whose root object declares Version as the integer 1 or the
    /// current version; every failure, including malformed JSON, sets error and returns false instead of throwing.
    /// </summary>
    internal static bool TryValidatePersistedVersion( string json, out string error )
    {
      error = string.Empty;

      if ( string.IsNullOrWhiteSpace( json ) )
      {
        error = "StepPlan JSON is empty.";
        return false;
      }

      try
      {
        using var stringReader = new StringReader( json );
        // DateParseHandling.None keeps date-looking strings as plain strings, so reading the
        // version never parses dates.
        using var reader = new JsonTextReader( stringReader )
                           {
                             DateParseHandling = DateParseHandling.None
                           };
        // Duplicate property names with the exact same spelling raise an error here; duplicates
        // that differ only by case are left to the PackageSchema check below.
        JObject root = JObject.Load(
          reader,
          new JsonLoadSettings
          {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
          } );
        var versionToken = root[ "Version" ];
        // A Version of "1" as a string or 1.0 as a float fails this test, because only
        // JTokenType.Integer is accepted.
        if ( !PackageSchema.HasUnambiguousVersionProperty( root, "Version" ) ||
             versionToken?.Type != JTokenType.Integer )
        {
          error = $"StepPlan must explicitly declare integer Version 1 or {StepPlanNormalizer.DEFAULT_VERSION} without case-insensitive duplicate version properties.";
          return false;
        }

        // Read as long so that a large integer such as 5000000000 is reported as unsupported and
        // does not overflow.
        var version = versionToken.Value<long>();
        if ( version != 1 && version != StepPlanNormalizer.DEFAULT_VERSION )
        {
          error = $"StepPlan version {version} is unsupported; expected 1 or {StepPlanNormalizer.DEFAULT_VERSION}.";
          return false;
        }

        return true;
      }
      catch ( Exception exception )
      {
        error = $"StepPlan JSON could not be read: {exception.Message}";
        return false;
      }
    }

    #endregion

  }
}

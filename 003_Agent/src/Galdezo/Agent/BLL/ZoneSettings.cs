/*
 * Loads zone-level settings and, when the zone is the agent's own zone, copies a fixed set of them
 * into the agent configuration. Initialize runs the base loading and checks the Zone entry. It
 * then builds a dictionary by reading each named setting under the current environment token and
 * placing each found value at a property path. The finished dictionary goes to the configuration's
 * Update in one call, so only settings that resolved are applied.
 */
using Galdezo.Agent.DAL;
using Galdezo.Cache;
using Galdezo.Common;
using System.Collections.Generic;
using LagConfig = Galdezo.Agent.Config.Configuration;




namespace Galdezo.Agent.BLL;

public sealed class ZoneSettings : Settings
{
    /// <summary>
    /// Hands the entity and rows to the base, tagged with SettingPlacement.Zone; the zone-specific
    /// work is in Initialize.
    /// </summary>
    internal ZoneSettings(Entity entity, ICollection<DAL.Setting> list) : base(entity, SettingPlacement.Zone, list)
    {
    }

    /// <summary>
    /// Reads one setting and writes it into dict at propertyPath only when TryGetValue succeeds. A
    /// missing setting leaves the path absent rather than set to null, so Update later sees no
    /// entry for it. Every read passes CacheBehavior.Valid.
    /// </summary>
    private void FillIfHasValue(EnvironmentContextToken token, ref Dictionary<string, object> dict, string propertyPath, string settingsName)
    {
        if (TryGetValue<object>(token, settingsName, out var o, CacheBehavior.Valid))
        {
            dict.SetValueByPath(propertyPath, o);
        }
    }
    /// <summary>
    /// Builds the configuration patch from 45 fixed pairs, each giving the target property path
    /// first and the setting name second. All reads use the one token passed in. For example, if
    /// only three of the settings have values, the result holds just those three paths.
    /// </summary>
    private Dictionary<string, object> GetSettingsAsDictionary(EnvironmentContextToken token)
    {
        // Capacity 16 is only a starting size; the dictionary grows if more settings resolve.
        Dictionary<string, object> dict = new(16);
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61696), StringDecoder.DecodeString("", 60184));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 59795), StringDecoder.DecodeString("", 57973));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 63000), StringDecoder.DecodeString("", 60083));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 59154), StringDecoder.DecodeString("", 62866));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 58805), StringDecoder.DecodeString("", 62833));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 57594), StringDecoder.DecodeString("", 61841));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61851), StringDecoder.DecodeString("", 60993));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 59952), StringDecoder.DecodeString("", 62140));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 58434), StringDecoder.DecodeString("", 59509));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 60372), StringDecoder.DecodeString("", 62394));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 62569), StringDecoder.DecodeString("", 60199));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 58375), StringDecoder.DecodeString("", 63719));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61246), StringDecoder.DecodeString("", 57403));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 62338), StringDecoder.DecodeString("", 62887));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61923), StringDecoder.DecodeString("", 62703));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 62111), StringDecoder.DecodeString("", 61477));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 57732), StringDecoder.DecodeString("", 60200));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61895), StringDecoder.DecodeString("", 57823));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 63383), StringDecoder.DecodeString("", 62418));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 59102), StringDecoder.DecodeString("", 61961));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 59492), StringDecoder.DecodeString("", 59308));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 58976), StringDecoder.DecodeString("", 57750));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 63545), StringDecoder.DecodeString("", 58729));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61510), StringDecoder.DecodeString("", 57694));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61803), StringDecoder.DecodeString("", 60564));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 60941), StringDecoder.DecodeString("", 60235));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 62518), StringDecoder.DecodeString("", 58261));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 57723), StringDecoder.DecodeString("", 60058));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 60484), StringDecoder.DecodeString("", 58037));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 62191), StringDecoder.DecodeString("", 62440));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 59512), StringDecoder.DecodeString("", 59061));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 63522), StringDecoder.DecodeString("", 61233));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 63358), StringDecoder.DecodeString("", 58676));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61471), StringDecoder.DecodeString("", 59713));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 59724), StringDecoder.DecodeString("", 59858));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61222), StringDecoder.DecodeString("", 58049));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61861), StringDecoder.DecodeString("", 59206));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 58626), StringDecoder.DecodeString("", 59426));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 58610), StringDecoder.DecodeString("", 58332));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61327), StringDecoder.DecodeString("", 57390));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 57407), StringDecoder.DecodeString("", 61456));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61448), StringDecoder.DecodeString("", 63305));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 61199), StringDecoder.DecodeString("", 59800));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 62956), StringDecoder.DecodeString("", 59572));
        FillIfHasValue(token, ref dict, StringDecoder.DecodeString("", 60760), StringDecoder.DecodeString("", 60650));
        // Empty when none of the settings resolved.
        return dict;
    }

    /// <summary>
    /// Runs on the loaded setting rows and pushes values into the configuration only for the agent
    /// zone.
    /// </summary>
    protected override void Initialize(ICollection<DAL.Setting> data)
    {
        // Base initialization runs first, ahead of Find and the setting reads that follow.
        base.Initialize(data);

        // Find<Zone>() supplies the zone record whose IsAgentZone flag gates the rest of this
        // method.
        var values = Find<Zone>();
        // Any other zone keeps its settings but leaves the agent configuration untouched.
        if (!values.IsAgentZone)
        {
            return;
        }

        // The token is captured once, so all 45 reads resolve against the same environment
        // context.
        EnvironmentContextToken token = EnvironmentContextToken.Current;
        Dictionary<string, object> dict = GetSettingsAsDictionary(token);

        // Applies every resolved value in one Update call; an empty dictionary is still passed
        // when nothing resolved.
        LagConfig.Update(dict);

    }
}

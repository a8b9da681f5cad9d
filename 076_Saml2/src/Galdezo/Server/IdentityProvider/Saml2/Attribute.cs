/*
 * Base for configured attribute sources. Subclasses override GetValues, whose base version returns
 * null. GetTransformedValues either returns those values unchanged or rewrites each one: it
 * matches the value against TransformMatch and builds the result from TransformResult using the
 * captured groups.
 */
using Galdezo.Json;
using Galdezo.Rest;
using System.Text.RegularExpressions;

namespace Galdezo.Server.IdentityProvider.Saml2
{
  [JsonObject(MemberSerialization.OptIn)]
  [RestResource]
  public abstract class Attribute
  {
    [RestProperty(Required = false, Nullable = false)]
    public bool IgnoreEmptyValues { get; set; }

    [RestProperty(Required = false, Nullable = false)]
    public bool TransformEnabled { get; set; }

    [RestProperty(Required = false, Nullable = false)]
    public string TransformMatch { get; set; }

    [RestProperty(Required = false, Nullable = false)]
    public string TransformResult { get; set; }

    public virtual string[] GetValues()
    {
      return null;
    }

    public string[] GetTransformedValues()
    {
      if (!TransformEnabled) return GetValues();

      // transform each value
      var values = GetValues();
      var transformed = new string[values.Length];
      var variables = new Galdezo.Server.BLL.VariableSet();
      for (var i = 0; i < values.Length; i++)
      {
        // A null value is matched as an empty string.
        var match = Regex.Match(values[i] ?? "", TransformMatch);
        for (var j = 0; j < match.Groups.Count; j++)
        {
          // Each group is stored under its index as the name, with "0" being the whole match. For
          // example, pattern (\w+)@(.+) on ann@host sets 0=ann@host, 1=ann and 2=host before
          // TransformResult is parsed.
          variables.Set(j.ToString(), match.Groups[j].Value);
        }
        transformed[i] = variables.Parse(TransformResult);
      }
      return transformed;
    }
  }
}

/*
 * Wraps the FilterSet.Add, FilterSet.List and FilterSet.Remove calls. Add and List are keyed by an
 * entityId. Add returns the new filterSetId, and List returns bare Guids of the same kind that
 * Filter.List and FilterSet.Remove take as filterSetId. Remove passes no response type to
 * Invoker.Send and returns nothing.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
  public static partial class FilterSet
  {
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid                   entityId;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddResponse : API.Common.ResponseBase
    {
      [JsonProperty]
      public Guid                   filterSetId;
    }

    public static AddResponse Add(ApiContext context, AddRequest request)
    {
      // The cast throws InvalidCastException if Send returns anything other than an AddResponse.
      return (AddResponse)Invoker.Send(context, "FilterSet.Add", request, typeof(AddResponse));
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponse : API.Common.ResponseBase
    {
      /// <summary>
      /// Holds ids only, not entries, and starts as an empty list so a new ListResponse never holds
      /// null.
      /// </summary>
      [JsonProperty]
      public List<Guid>             filterSets = new List<Guid>();
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid                   entityId;
    }

    public static ListResponse List(ApiContext context, ListRequest request)
    {
      return (ListResponse)Invoker.Send(context, "FilterSet.List", request, typeof(ListResponse));
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class RemoveRequest : RequestBase
    {
      [JsonProperty(Required = true)]
      public Guid                   filterSetId;
    }

    public static void Remove(ApiContext context, RemoveRequest request)
    {
      Invoker.Send(context, "FilterSet.Remove", request);
    }
  }
}

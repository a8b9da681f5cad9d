/*
 * Wraps three remote calls, Event.Add, Event.Get and Event.List, as static methods. Each method
 * hands Invoker.Send an ApiContext, the call name, a request object and the expected response
 * type, then casts the result to that type. Request classes derive from RequestBase and response
 * classes from ResponseBase. Fields are picked for JSON with JsonProperty under opt-in member
 * serialization. A list entry carries the same fields as GetResponse plus eventId, but it has no
 * data field.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
  public static class Event
  {
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddRequest : RequestBase
    {
      [JsonProperty]
      public string         type;

      [JsonProperty]
      public string         identity;

      /// <summary>
      /// Nullable, so an AddRequest can leave the package out. The type, identity and data fields
      /// are plain strings, and none of them is flagged Required.
      /// </summary>
      [JsonProperty]
      public Guid?          packageId;

      [JsonProperty]
      public string         data;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class AddResponse : API.Common.ResponseBase
    {
      [JsonProperty]
      public Guid?          eventId;
    }

    public static AddResponse Add(ApiContext context, AddRequest request)
    {
      // The cast throws InvalidCastException if Send returns an object that is not an AddResponse.
      // The same holds for Get and List below.
      return (AddResponse)Invoker.Send(context, "Event.Add", request, typeof(AddResponse));
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetResponse : API.Common.ResponseBase
    {
      [JsonProperty]
      public string                 type;

      [JsonProperty]
      public DateTime               creationTime;

      /// <summary>
      /// An AddRequest sends identity as a string, but it comes back here as a JsonIdentityBase
      /// object.
      /// </summary>
      [JsonProperty]
      public JsonIdentityBase       identity;

      [JsonProperty]
      public JsonEntityBase         device;

      [JsonProperty]
      public Guid?                  serverId;

      [JsonProperty]
      public JsonEntityBase         package;

      [JsonProperty]
      public string                 data;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class GetRequest : RequestBase
    {
      /// <summary>
      /// Non-nullable and flagged Required, so a GetRequest whose eventId is never assigned still
      /// holds Guid.Empty.
      /// </summary>
      [JsonProperty(Required = true)]
      public Guid                   eventId;
    }

    public static GetResponse Get(ApiContext context, GetRequest request)
    {
      return (GetResponse)Invoker.Send(context, "Event.Get", request, typeof(GetResponse));
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponseEntry
    {
      [JsonProperty]
      public Guid                   eventId;

      [JsonProperty]
      public string                 type;

      [JsonProperty]
      public DateTime               creationTime;

      [JsonProperty]
      public JsonIdentityBase       identity;

      [JsonProperty]
      public JsonEntityBase         device;

      [JsonProperty]
      public Guid?                  serverId;

      [JsonProperty]
      public JsonEntityBase         package;
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListResponse : API.Common.ResponseBase
    {
      [JsonProperty]
      public List<ListResponseEntry> events = new List<ListResponseEntry>();
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class ListRequest : RequestBase
    {
      [JsonProperty]
      public Guid?                  deviceId;

      [JsonProperty]
      public Guid?                  packageId;

      [JsonProperty]
      public string                 identity;

      [JsonProperty]
      public String[]               types;
    }

    public static ListResponse List(ApiContext context, ListRequest request)
    {
      return (ListResponse)Invoker.Send(context, "Event.List", request, typeof(ListResponse));
    }
  }
}

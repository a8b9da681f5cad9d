/*
 * Wraps the agent's REST calls over HttpWebRequest, with every method following one pattern. Each
 * call resolves "/api" plus the path against the shared Zone, applies the shared Token and JSON
 * headers, and writes any body with the shared contract. It deserializes the reply only when the
 * status is the one that method expects, otherwise returning null. A failure that carries an HTTP
 * response is turned into an error through RestClient.CreateError, and other failures are
 * rethrown. Zone and Token are static and read on every call, so they must be set before the first
 * request that needs them.
 */
using Galdezo.Json;
using Galdezo.Rest;

using System;
using System.IO;
using System.Net;
using System.Collections.Generic;

using static System.Net.WebRequest;
using static System.Net.DecompressionMethods;
using static Galdezo.Json.JsonSerializer;
using static Galdezo.Json.JsonNameConverter;
using static Galdezo.Json.DictionaryFormat;
using static Galdezo.Json.EnumFormat;
using static Galdezo.Json.CallConstructor;
using static Galdezo.Json.MemberSerialization;
using static System.Net.HttpStatusCode;

using OC = Galdezo.Json.JsonObjectContract;
using ATT = Galdezo.Json.JsonObjectAttribute;

#pragma warning disable IDE1006 // Naming Styles
namespace Galdezo.API.Agent.V3 {
  public static class Request {
    /// <summary>
    /// This is the single serializer contract for all request bodies and replies. Patch builds a
    /// filtered copy for its body only and still reads its reply with this one.
    /// </summary>
    static OC json = new OC() {CallConstructor = Always, DictionaryFormat = DictionaryFormat.Array, EnumFormat = EnumFormat.String, MemberSerialization = OptOut, NameConversion = StrictCamelBack};

    static string token;
    static Uri zone = new Uri("http://localhost");

    public static Uri Zone { get => zone; set => zone = value; }
    public static string Token { get => token; set => token = value; }

    /// <summary>
    /// The header is added only when a token is set, so with a null Token requests go out
    /// unauthenticated. Host is always overwritten with the URL's DNS-safe host name.
    /// </summary>
    static void ApplyToken(this HttpWebRequest call, string host) {
      if (Token != null)
        call.Headers.Add("TOKEN_HEADER", "TOKEN_PREFIX " + Token);
      call.Host = host;
    }

    /// <summary>
    /// Uploads the stream as the raw request body with no content type set. The x-filename header
    /// is sent only for a non-empty name. Only 201 Created yields a parsed result, so a 200 reply
    /// returns null.
    /// </summary>
    public static T Add<T>(string path, Stream input, string filename = null) where T : class {
      var url  = new Uri(Zone, "/api" + path);
      var call = (HttpWebRequest)Create(url);
      /**/ call.Method             = "POST";
      /**/ call.ApplyToken(url.DnsSafeHost);
      /**/ call.Accept             = "application/json";
      /**/ call.AllowAutoRedirect  = true;
      /**/ call.AutomaticDecompression = GZip;
      if (!string.IsNullOrEmpty(filename))
        /**/ call.Headers.Add("x-filename", filename);

      // The request stream is closed by this using before GetResponse, which finishes the body.
      // The whole input is copied from its current position.
      using (var stream = call.GetRequestStream())
        input.CopyTo(stream);

      try {
        using var res = (HttpWebResponse)call.GetResponse();
        return res.StatusCode == Created ? JsonSerializer.FromStream<T>(res.GetResponseStream(), json) : null;
      } catch (WebException exp) {
        using var res = (HttpWebResponse)exp.Response;
        if (res is not null)
          throw RestClient.CreateError(res);
        throw;
      }
    }

    /// <summary>
    /// Posts obj as JSON and, like the stream overload, returns a parsed object only on 201
    /// Created.
    /// </summary>
    public static T Add<T>(string path, T obj) where T : class {
      var url  = new Uri(Zone, "/api" + path);
      var call = (HttpWebRequest)Create(url);
      /**/ call.Method             = "POST";
      /**/ call.ApplyToken(url.DnsSafeHost);
      /**/ call.Accept             = "application/json";
      /**/ call.AllowAutoRedirect  = true;
      /**/ call.AutomaticDecompression = GZip;
      /**/ call.ContentType        = "application/json";

      using (var stream = call.GetRequestStream())
        ToStream(obj, stream, json);

      try {
        using var res = (HttpWebResponse)call.GetResponse();
        return res.StatusCode == Created ? JsonSerializer.FromStream<T>(res.GetResponseStream(), json) : null;
      } catch (WebException exp) {
        using var res = (HttpWebResponse)exp.Response;
        if (res is not null)
          throw RestClient.CreateError(res);
        throw;
      }
    }

    /// <summary>
    /// Set is the same POST as Add, so it also returns null unless the server answers 201 Created.
    /// </summary>
    public static T Set<T>(string path, T obj) where T : class =>
      Add(path, obj);

    public static T Patch<T>(string path, T obj, HashSet<string> changes) where T : class {
      // The filter returns true for names on type T that are absent from changes and false for
      // every other type. The names in changes must therefore match the names as the filter
      // receives them.
      var custom = new OC(json) { Filter = (direction, type, name) => type == typeof(T) && !changes.Contains(name) };
      var url    = new Uri(Zone, "/api" + path);
      var call   = (HttpWebRequest)Create(url);
      /**/ call.Method             = "PATCH";
      /**/ call.ApplyToken(url.DnsSafeHost);
      /**/ call.Accept             = "application/json";
      /**/ call.AllowAutoRedirect  = true;
      /**/ call.AutomaticDecompression = GZip;
      /**/ call.ContentType        = "application/json";

      using (var stream = call.GetRequestStream())
        ToStream(obj, stream, custom);

      try {
        using var res = (HttpWebResponse)call.GetResponse();
        // Unlike Add, a patch expects 200 OK, and its reply is read with the unfiltered contract.
        return res.StatusCode == OK ? JsonSerializer.FromStream<T>(res.GetResponseStream(), json) : null;
      } catch (WebException exp) {
        using var res = (HttpWebResponse)exp.Response;
        if (res is not null)
          throw RestClient.CreateError(res);
        throw;
      }
    }

    /// <summary>
    /// Sends the parameters as a JSON object. Any success status is accepted, and the response is
    /// disposed unread.
    /// </summary>
    public static void Action(string path, Dictionary<string, object> parameters) {
      var url  = new Uri(Zone, "/api" + path);
      var call = (HttpWebRequest)Create(url);
      /**/ call.Method             = "POST";
      /**/ call.ApplyToken(url.DnsSafeHost);
      /**/ call.Accept             = "application/json";
      /**/ call.AllowAutoRedirect  = true;
      /**/ call.AutomaticDecompression = GZip;
      /**/ call.ContentType        = "application/json";

      using (var stream = call.GetRequestStream())
        ToStream(parameters, stream, json);

      try {
        using var res = (HttpWebResponse)call.GetResponse();
      } catch (WebException exp) {
        using var res = (HttpWebResponse)exp.Response;
        if (res is not null)
          throw RestClient.CreateError(res);
        throw;
      }
    }

    /// <summary>
    /// Same request as the void Action, but a 200 OK reply is parsed as T; any other success status
    /// gives null.
    /// </summary>
    public static T Action<T>(string path, Dictionary<string, object> parameters) where T : class {
      var url  = new Uri(Zone, "/api" + path);
      var call = (HttpWebRequest)Create(url);
      /**/ call.Method             = "POST";
      /**/ call.ApplyToken(url.DnsSafeHost);
      /**/ call.Accept             = "application/json";
      /**/ call.AllowAutoRedirect  = true;
      /**/ call.AutomaticDecompression = GZip;
      /**/ call.ContentType        = "application/json";

      using (var stream = call.GetRequestStream())
        ToStream(parameters, stream, json);

      try {
        using var res = (HttpWebResponse)call.GetResponse();
        return res.StatusCode == OK ? JsonSerializer.FromStream<T>(res.GetResponseStream(), json) : null;
      } catch (WebException exp) {
        using var res = (HttpWebResponse)exp.Response;
        if (res is not null)
          throw RestClient.CreateError(res);
        throw;
      }
    }

    /// <summary>
    /// On 200 OK the response is not disposed, so the caller owns the returned stream and must
    /// close it to release the connection. Other success statuses close the response and return
    /// Stream.Null instead of null.
    /// </summary>
    public static Stream Get(string path) {
      var url  = new Uri(Zone, "/api" + path);
      var call = (HttpWebRequest)Create(url);
      /**/ call.Method             = "GET";
      /**/ call.ApplyToken(url.DnsSafeHost);
      /**/ call.Accept             = "application/json";
      /**/ call.AllowAutoRedirect  = true;
      /**/ call.AutomaticDecompression = GZip;

      try {
        var res = (HttpWebResponse)call.GetResponse();
        if (res.StatusCode == OK)
          return res.GetResponseStream();
        res.Close();
        return Stream.Null;
      } catch (WebException exp) {
        using var res = (HttpWebResponse)exp.Response;
        if (res is not null)
          throw RestClient.CreateError(res);
        throw;
      }
    }

    public static T Get<T>(string path) where T : class {
      var url  = new Uri(Zone, "/api" + path);
      var call = (HttpWebRequest)Create(url);
      /**/ call.Method             = "GET";
      /**/ call.ApplyToken(url.DnsSafeHost);
      /**/ call.Accept             = "application/json";
      /**/ call.AllowAutoRedirect  = true;
      /**/ call.AutomaticDecompression = GZip;

      try {
        using var res = (HttpWebResponse)call.GetResponse();
        return res.StatusCode == OK ? JsonSerializer.FromStream<T>(res.GetResponseStream(), json) : null;
      } catch (WebException exp) {
        using var res = (HttpWebResponse)exp.Response;
        if (res is not null)
          throw RestClient.CreateError(res);
        throw;
      }
    }

    /// <summary>
    /// The reply is read as an object wrapping a value list, and that list is returned. A non-OK
    /// success status gives null rather than an empty sequence.
    /// </summary>
    public static IEnumerable<T> List<T>(string path) where T: class {
      var url  = new Uri(Zone, "/api" + path);
      var call = (HttpWebRequest)Create(url);
      /**/ call.Method             = "GET";
      /**/ call.ApplyToken(url.DnsSafeHost);
      /**/ call.Accept             = "application/json";
      /**/ call.AllowAutoRedirect  = true;
      /**/ call.AutomaticDecompression = GZip;

      try {
        using var res = (HttpWebResponse)call.GetResponse();
        return res.StatusCode == OK ? JsonSerializer.FromStream<ListResponse<T>>(res.GetResponseStream(), json).Value : null;
      } catch (WebException exp) {
        using var res = (HttpWebResponse)exp.Response;
        if (res is not null)
          throw RestClient.CreateError(res);
        throw;
      }
    }

    /// <summary>
    /// Sends DELETE with no body. Any success status counts as done.
    /// </summary>
    public static void Remove(string path) {
      var url  = new Uri(Zone, "/api" + path);
      var call = (HttpWebRequest)Create(url);
      /**/ call.Method             = "DELETE";
      /**/ call.ApplyToken(url.DnsSafeHost);
      /**/ call.Accept             = "application/json";
      /**/ call.AllowAutoRedirect  = true;
      /**/ call.AutomaticDecompression = GZip;

      try {
        using var res = (HttpWebResponse)call.GetResponse();
      } catch (WebException exp) {
        using var res = (HttpWebResponse)exp.Response;
        if (res is not null)
          throw RestClient.CreateError(res);
        throw;
      }
    }

    /// <summary>
    /// Opt-out serialization includes Value. Value starts as an empty list, so a reply that omits
    /// it yields no items.
    /// </summary>
    [ATT(MemberSerialization = OptOut)]
    class ListResponse<T> {
      public List<T> Value = new List<T>();
    }
  }
}

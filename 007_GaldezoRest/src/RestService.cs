/*
 * Serves an OData-style REST API whose resources hang off an object that Root returns for each
 * session, with a RestModel describing their types. HandleRequest is the entry point: it adds CORS
 * headers and runs the optional security check, then does one of three things. It decodes a
 * multipart $batch, writes the model as XML for $metadata, or parses the URL into a RestPath for a
 * single request. Handle walks that path from the root, following keys, properties and operations,
 * then applies the HTTP method to the final container and returns a RestResponseContext.
 * WriteResult turns that result into a raw stream, a plain count or JSON, using
 * ProcessQueryOptions for filtering, ordering and paging, and WriteValue/WriteProperty for $select
 * and $expand.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Mime;
using Galdezo.Logger;
using Galdezo.WebServer;
using Galdezo.Json;
using Galdezo.Rest.QueryParser;
using Galdezo.Rest.Model;
using Galdezo.Rest.Annotations;
using Delta = Galdezo.WebServer.MultipartEncoder;


namespace Galdezo.Rest
{
	/// <summary>
	/// Subclasses supply Root and may override Begin, which provides transactions for batch change
	/// sets, and the BeginRequest/EndRequest hooks that wrap every handled request.
	/// </summary>
	public abstract class RestService : RequestHandler
	{

		/// <summary>
		/// Matches a single "bytes=start-end" range whose bounds have up to 20 digits each, either
		/// of which may be empty. A multi-range header such as "bytes=0-1,5-6" fails to match, and
		/// the resource is then sent whole with status 200.
		/// </summary>
		private static readonly Regex RangeRegex = new Regex(@"^bytes=(\d{0,20})-(\d{0,20})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private readonly RestModel model;

		/// <summary>
		/// Sent as Access-Control-Allow-Headers when CrossDomain is true. The Headers property
		/// exposes the set so callers can add names; lookups ignore case.
		/// </summary>
		private readonly HashSet<string> headers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"content-type",
			"allow",
			"accept",
			"if-match",
			"origin"
    };

		/// <summary>
		/// Sent as Access-Control-Allow-Methods when CrossDomain is true; callers can change it
		/// through the Methods property.
		/// </summary>
		private readonly HashSet<string> methods = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"GET",
			"PUT",
			"PATCH",
			"POST",
			"DELETE",
			"OPTIONS"
    };

		/// <summary>
		/// When true, the wildcard CORS headers are added at the start of HandleRequest, so they
		/// also reach 403, OPTIONS and error responses.
		/// </summary>
		private bool crossDomain = false;

		/// <summary>
		/// Null means no access checks. Otherwise it is called with the service-relative path of
		/// the main request and of every batch part.
		/// </summary>
		private RequestSecurityHandler securityHandler = null;

		/// <summary>
		/// The base path is normalised to end in "/", so "api" becomes "api/". Match and the
		/// Substring(path.Length - 1) calls below rely on that final slash.
		/// </summary>
		public RestService(string path, RestModel model = null)
			: base(!path.EndsWith("/", StringComparison.Ordinal) ? path + "/" : path)
		{
			// Without a supplied model, a new empty RestModel is created.
			this.model = model ?? new RestModel();
		}

		public HashSet<string> Headers
		{
			get { return headers; }
		}

		public HashSet<string> Methods
		{
			get { return methods; }
		}

		public bool CrossDomain
		{
			get { return crossDomain; }
			protected set { crossDomain = value; }
		}

		/// <summary>
		/// Sealed to true so the web server treats this handler's output as generated per request.
		/// </summary>
		public sealed override bool Dynamic
		{
			get { return true; }
		}

		public RestModel Model
		{
			get { return model; }
		}

		/// <summary>
		/// Write-only; the delegate is read in HandleRequest and CheckBatchPartAccess.
		/// </summary>
		public RequestSecurityHandler SecurityHandler
		{
			set { securityHandler = value; }
		}

		/// <summary>
		/// The default returns null, which makes every change set inside a $batch fail with "No
		/// transaction". An override must return a transaction that is committed once all parts of
		/// the change set succeed.
		/// </summary>
		public virtual RestTransaction Begin()
		{
			return null;
		}

		/// <summary>
		/// Called on every request and batch with the session. A null result becomes a 400, and the
		/// model type of the returned object is the starting type for path parsing.
		/// </summary>
		protected internal abstract object Root(object session);

		public sealed override AuthenticationSchemes RequireAuthentication()
		{
			return base.RequireAuthentication();
		}

		protected sealed override void ShowError(HttpStatusCode statusCode, HttpResponse response)
		{
			base.ShowError(statusCode, response);
		}

		/// <summary>
		/// A case-insensitive prefix test against the normalised path. Because that path ends in
		/// "/", a request for "/api" does not match a service at "/api/", since the shorter string
		/// returns false first.
		/// </summary>
		public sealed override bool Match(string path)
		{
			if (this.path.Length > path.Length)
			{
				return false;
			}

			return string.Equals(path.Substring(0, this.path.Length), this.path, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Maps entities lazily: nothing runs until the sequence is enumerated. Each non-null
		/// entity is wrapped with its own model type, and those that fail CanRead against the
		/// declared container type are dropped. When the runtime type differs from the declared
		/// one, for example a derived type, that type's annotations are attached to the entry.
		/// </summary>
		private IEnumerable<RestMappedEntry> Map(RestRequestContext context, RestEntityType containerType, IEnumerable<IRestEntity> set)
		{
			IRestEntity value;

			foreach (IRestEntity val in set)
			{
				if ((value = val) == null)
				{
					continue;
				}

				var item = new RestMappedEntry((model.Get(val) as RestStructuredType), val);

				if (!item.CanRead(containerType, false))
				{
					continue;
				}

				if (item.type != containerType)
				{
					item.Set(item.type.annotations);
				}

				yield return item;
			}
		}

		/// <summary>
		/// The single-entity form of Map without the CanRead filter. A null entity gives a null
		/// entry, which callers pass straight into the response.
		/// </summary>
		private RestMappedEntry MapSingle(RestRequestContext context, RestEntityType containerType, IRestEntity val)
		{
			IRestEntity value;

			if ((value = val) == null)
			{
				return null;
			}

			var item = new RestMappedEntry((model.Get(val) as RestStructuredType), val);

			if (item.type != containerType)
			{
				item.Set(item.type.annotations);
			}

			return item;
		}

		/// <summary>
		/// Like the entity overload, but for any model object, such as complex values or entities
		/// created by POST to a set.
		/// </summary>
		private RestMappedEntry MapSingle(RestStructuredType type, object val)
		{
			object value;

			if ((value = val) == null)
			{
				return null;
			}

			var mapped = new RestMappedEntry((model.Get(val) as RestStructuredType), val);

			if (mapped.type != type)
			{
				mapped.Set(mapped.type.annotations);
			}

			return mapped;
		}

		private string GetQueryString(System.Collections.Specialized.NameValueCollection query)
		{
			StringBuilder builder = new StringBuilder();
			int i = 0;

			foreach (string key in query)
			{
				if (i++ > 0)
				{
					builder.Append('&');
				}

				var val = query[key];

				if (val == null)
				{
					builder.AppendFormat("{0}", key);
				}
				else
				{
					builder.AppendFormat("{0}={1}", key, val);
				}
			}

			return builder.ToString();
		}

		/// <summary>
		/// The complex-type counterpart of Map: null items are skipped and items that fail CanRead
		/// against the declared type are dropped.
		/// </summary>
		private IEnumerable<RestMappedEntry> Map(RestStructuredType type, IEnumerable set)
		{
			foreach (object val in set)
			{
				if (val == null)
				{
					continue;
				}

				var value = new RestMappedEntry((model.Get(val) as RestStructuredType), val);

				if (!value.CanRead(type, false))
				{
					continue;
				}

				if (value.type != type)
				{
					value.Set(value.type.annotations);
				}

				yield return value;
			}
		}

		/// <summary>
		/// Runs the context's own method and parsed path from the given root container.
		/// </summary>
		private RestResponseContext Handle(RestRequestContext context, object container, RestType type = null)
		{
			return Handle(context, context.Method, context.Path, container, type);
		}

		/// <summary>
		/// The core dispatcher. container and type track the current position while the path is
		/// walked, and last/lastType keep the parent so a POST to a navigation property can set it
		/// there. format records an operation's output format. method can be rewritten from POST to
		/// GET after an action, so that the action's result falls into the read branches below.
		/// </summary>
		private RestResponseContext Handle(RestRequestContext context, RestMethodType method, RestPath path, object container, RestType type = null)
		{
			type = type ?? model.Get(container);

			object last = null;
			RestType lastType = null;
			// item is still the final segment after the loop, and the result section checks it to
			// detect $value, $count, $ref and navigation setters.
			RestPathSegment item = null, lastItem = null;
			RestOutputFormat format = RestOutputFormat.Default;

			for (var i = 0; i < path.Count; i++)
			{
				lastItem = item;

				item = path[i];

				if (item is RestPathRefSegment)	// Do nothing with "$/ref"
				{
					break;
				}

				// A cast changes only the type used for the following segments, never the
				// container, so it is accepted even when the container is already null.
				if (item is RestPathCastSegment)	// Handle casting
				{
					type = (item as RestPathCastSegment).TypeReference;
				}
				else
				{
					// A null container with more segments left is a 404, reported with the name of
					// the segment that resolved to null, or the current one if it is the first.
					if (container == null)
					{
						throw new RestResourceNotFoundException(lastItem != null ? lastItem.Name : item.Name);
					}

					// $value and $count stop the walk without moving. The segment left in item
					// then chooses the Raw or Count output format.
					if (item is RestPathValueSegment || item is RestPathCountSegment)	// Is this a value request
					{
						break;
					}

					last = container;
					lastType = type;

					if (type is RestEntitySetType)	// Processing a entity set?
					{
						var entitySet = container as IRestEntitySet;

						if (item is RestPathKeySegment)	// ./Item(key)
						{
							// Key lookup on a set; the set's reference type gives the element type
							// of the found entity.
							container = entitySet.Get(context, item.Name);
							type = (type as RestReferenceType).Reference;
						}
						else if (item is RestPathOperationSegment)	// ./Func(param1=1,param3='test')
						{
							var operation = item as RestPathOperationSegment;
							object[] parameters;

							// Actions read their parameters from the request body and accept only
							// POST; the body is parsed before the method is checked.
							if (operation.Kind == RestOperationKind.Action)
							{
								parameters = operation.Container.ParseParameters(context, context.ReadBody(true));

								if (method != RestMethodType.POST)
								{
									throw new RestMethodNotSupportedException();
								}

								method = RestMethodType.GET;
							}
							else
							{
								// Functions take their parameters from the URL segment itself,
								// e.g. Func(param1=1).
								parameters = operation.Container.ParseParameters(context, operation.Parameters);
							}

							container = operation.Container.Invoke(container, parameters);
							type = operation.TypeReference;
							format = operation.Container.Format;
						}
					}
					else if (type is RestEntityCollectionType)	// Processing a entity collection?
					{
						var entityCollection = container as IRestEntityCollection;

						// Same key lookup as for sets, but on an entity collection reached through
						// navigation.
						if (item is RestPathKeySegment)	// ./Item(key)
						{
							container = entityCollection.Get(context, item.Name);
							type = (type as RestReferenceType).Reference;
						}
						else if (item is RestPathOperationSegment)	// ./Func(param1=1,param3='test')
						{
							var operation = item as RestPathOperationSegment;
							object[] parameters;

							if (operation.Kind == RestOperationKind.Action)
							{
								parameters = operation.Container.ParseParameters(context, context.ReadBody(true));

								if (method != RestMethodType.POST)
								{
									throw new RestMethodNotSupportedException();
								}

								method = RestMethodType.GET;
							}
							else
							{
								parameters = operation.Container.ParseParameters(context, operation.Parameters);
							}

							container = operation.Container.Invoke(container, parameters);
							type = operation.TypeReference;
							format = operation.Container.Format;
						}
					}
					else if (type is RestStructuredType)	// Proccessing a class type?
					{
						// Navigation segments are handled as property segments, with one special
						// case first.
						if (item is RestPathNavigationSegment)	// ./Property/ (navigation link)
						{
							var property = item as RestPathPropertySegment;

							// A POST on a final navigation segment whose target is an entity type
							// stops before navigating. container stays the parent entity (also
							// held in last), and the POST branch below then sets the new value on
							// it.
							if (method == RestMethodType.POST && i == path.Count - 1 && property.Container.Type is RestEntityType)	// Processing "$/AddLink"
							{
								break;
							}

							container = property.Container.Get(container);
							type = property.Container.Type;
						}
						else if (item is RestPathPropertySegment)	// ./Property (attribute / navigation link)
						{
							var property = item as RestPathPropertySegment;

							container = property.Container.Get(container);
							type = property.Container.Type;
						}
						else if (item is RestPathOperationSegment)	// ./Func(param1=1,param3='test')
						{
							var operation = item as RestPathOperationSegment;
							object[] parameters;

							if (operation.Kind == RestOperationKind.Action)
							{
								parameters = operation.Container.ParseParameters(context, context.ReadBody(true));

								if (method != RestMethodType.POST)
								{
									throw new RestMethodNotSupportedException();
								}

								method = RestMethodType.GET;
							}
							else
							{
								parameters = operation.Container.ParseParameters(context, operation.Parameters);
							}

							container = operation.Container.Invoke(container, parameters);
							format = operation.Container.Format;
							type = operation.TypeReference;
						}
					}
				}
			}

			// Nothing at the end of the walk. With no type, or with Raw output, the result is 204.
			// A GET of something not taken directly from an entity set returns 200 with a null
			// value, e.g. an empty single-valued navigation. A key that is not found in a set, or
			// any other method, gives a 404 naming the last segment, or "/".
			if (container == null)
			{
				if (type == null || format == RestOutputFormat.Raw)
				{
					return new RestResponseContext(HttpStatusCode.NoContent);
				}

				if (!(lastType is RestEntitySetType) && method == RestMethodType.GET)
				{
					return new RestResponseContext(HttpStatusCode.OK, type, null);
				}
				else
				{
					throw new RestResourceNotFoundException(path.Count > 0 ? path.Last.Name : "/");
				}
			}

			// Entity result: GET returns the mapped entry, using Raw format when the path ended in
			// $value. PATCH applies the body through the entity's Patch and returns what Patch
			// returns. DELETE gives 204.
			if (type is RestEntityType)	// Entry!
			{
				var val = container as IRestEntity;

				if (method == RestMethodType.GET)
				{
					var typed = MapSingle(context, type as RestEntityType, val);

					return new RestResponseContext(HttpStatusCode.OK, type, typed)
					{
						ResultFormat = item is RestPathValueSegment ? RestOutputFormat.Raw : format
					};
				}
				else if (method == RestMethodType.PATCH)
				{
					val = val.Patch(context, context.ReadBody(false) as RestEntry);

					var typed = MapSingle(context, type as RestEntityType, val);

					return new RestResponseContext(HttpStatusCode.OK, type, typed);
				}
				else if (method == RestMethodType.DELETE)
				{
					val.Delete(context);

					return new RestResponseContext(HttpStatusCode.NoContent);
				}
				else if (method == RestMethodType.POST)		// Setter!
				{
					// Navigation setter: the body is converted to the navigation's target type and
					// set on the parent entity under the segment name, giving 201 Created. If the
					// conversion or Set throws NotImplementedException, control falls through to
					// the final 405.
					if (item is RestPathNavigationSegment && lastType is RestEntityType)
					{
						try
						{
							var parent = last as IRestEntity;
							val = item.TypeReference.ConvertFrom(context.ReadBody(false) as RestEntry) as IRestEntity;

							if (val == null)
							{
								throw new RestBadRequestException();
							}

							parent.Set(context, (item as RestPathNavigationSegment).Name, val);

							var typed = MapSingle(context, type as RestEntityType, val);

							return new RestResponseContext(HttpStatusCode.Created, type, typed);
						}
						catch (NotImplementedException) { }
					}
				}
			}
			else if (type is RestEntityCollectionType)	// Entity Collection!
			{
				var collection = container as IRestEntityCollection;
				var containerType = (type as RestEntityCollectionType).Reference as RestEntityType;

				// $ref on a collection manages links only. POST adds the entity named by the
				// body's @id annotation, and DELETE removes the one named by the $id query
				// parameter. Both are resolved through GetEntity, so "$n" batch references work
				// too.
				if (item is RestPathRefSegment)
				{
					if (method == RestMethodType.POST)
					{
						var val = context.ReadBody(false) as RestEntry;
						IRestAnnotation link;

						if (val == null)
						{
							throw new RestBadRequestException();
						}
						else if (val.TryGetAnnotation("@id", out link) == false || link.Value == null)
						{
							throw new RestBadRequestException("Missing @id, don't know what resource to add");
						}

						var entity = context.Service.GetEntity<IRestEntity>(context, link.Value.ToString());

						collection.Add(context, entity);

						return new RestResponseContext(HttpStatusCode.NoContent);
					}
					else if (method == RestMethodType.DELETE)
					{
						var id = context.Query["$id"];

						if (string.IsNullOrEmpty(id))
						{
							throw new RestBadRequestException("Missing $id, don't know what resource to remove");
						}

						collection.Remove(context, context.Service.GetEntity<IRestEntity>(context, id));

						return new RestResponseContext(HttpStatusCode.NoContent);
					}
				}
				else if (method == RestMethodType.GET)
				{
					var result = new RestEntrySet();
					var options = new RestQueryOptions(containerType, context.Query);

					if (collection is IRestQueryable && (collection as IRestQueryable).UseQuery)
					{
						int count;

						result.Entries = Map(context, containerType, (collection as IRestQueryable).List(context, options, out count)).ToList();
						result.Processed = true;
						result.Count = count;
					}
					else if (options.ParseTop() == 0 && options.ParseSkip().GetValueOrDefault() == 0 && !options.ParseCount())
					{
						result.Entries = new RestEntry[0];
					}
					else
					{
						result.Entries = Map(context, containerType, collection.List(context));
					}

					// Set-level annotations are taken from the collection for the element type's
					// set annotations.
					result.AddAnnotations(collection.GetAnnotations(context, containerType.setAnnotations));

					return new RestResponseContext(HttpStatusCode.OK, containerType, result)
					{
						ResultFormat = (item is RestPathCountSegment ? RestOutputFormat.Count : format)
					};
				}
			}
			else if (type is RestEntitySetType)	// Entity Set!
			{
				var set = container as IRestEntitySet;
				var collectionType = (type as RestEntitySetType).Reference as RestEntityType;

				// Same three-way listing as for entity collections, applied to a top-level entity
				// set.
				if (method == RestMethodType.GET)
				{
					var result = new RestEntrySet();
					var options = new RestQueryOptions(collectionType, context.Query);

					if (set is IRestQueryable && (set as IRestQueryable).UseQuery)
					{
						int count;

						result.Entries = Map(context, collectionType, (set as IRestQueryable).List(context, options, out count)).ToList();
						result.Processed = true;
						result.Count = count;
					}
					else if (options.ParseTop() == 0 && options.ParseSkip().GetValueOrDefault() == 0 && !options.ParseCount())
					{
						result.Entries = new RestEntry[0];
					}
					else
					{
						result.Entries = Map(context, collectionType, set.List(context));
					}

					result.AddAnnotations(set.GetAnnotations(context, collectionType.setAnnotations));

					return new RestResponseContext(HttpStatusCode.OK, collectionType, result)
					{
						ResultFormat = (item is RestPathCountSegment ? RestOutputFormat.Count : format)
					};
				}
				else if (method == RestMethodType.POST)		// Setter!
				{
					// POST to a set: a raw Stream body goes to Create, as a media upload, and any
					// other body is converted through the set's type and passed to Add. A null
					// result from either becomes a 400; success returns 201 with the new entity.
					object body = context.ReadBody(false);
					IRestEntity entity = null;

					if (body is Stream)	// Raw stream, let collection handle it
					{
						entity = set.Create(context, body as Stream);
					}
					else
					{
						entity = set.Add(context, type.ConvertFrom(body) as IRestEntity);
					}

					if (entity == null)
					{
						throw new RestBadRequestException();
					}

					var value = MapSingle(collectionType, entity);

					return new RestResponseContext(HttpStatusCode.Created, collectionType, value);
				}
			}
			else if (type is RestReferenceType)    // Reference to something?
			{
				// A property whose type refers to a collection. Entity elements go through Map,
				// complex elements through the complex Map, and primitive containers are returned
				// unchanged. $count on any of them gives Count format.
				if (method == RestMethodType.GET)
				{
					var itemType = (type as RestReferenceType).Reference;

					if (itemType.@class == RestClass.Entity)
					{
						var result = new RestEntrySet()
						{
							Entries = Map(context, itemType as RestEntityType, container as IEnumerable<IRestEntity>)
						};

						return new RestResponseContext(HttpStatusCode.OK, itemType, result)
						{
							ResultFormat = (item is RestPathCountSegment ? RestOutputFormat.Count : format)
						};
					}
					else if (itemType.@class == RestClass.Complex)
					{
						var set = container as IEnumerable;

						var complex = new RestEntrySet()
						{
							Entries = Map(itemType as RestStructuredType, set)
						};

						return new RestResponseContext(HttpStatusCode.OK, itemType, complex)
						{
							ResultFormat = (item is RestPathCountSegment ? RestOutputFormat.Count : format)
						};
					}
					else
					{
						return new RestResponseContext(HttpStatusCode.OK, itemType, container)
						{
							ResultFormat = (item is RestPathCountSegment ? RestOutputFormat.Count : format)
						};
					}
				}
			}
			else if (type is RestValueType)	// Key value pair?
			{
				if (method == RestMethodType.GET)
				{
					return new RestResponseContext(HttpStatusCode.OK, type, container);
				}
			}
			else if (type is RestStructuredType)	// Type?
			{
				if (method == RestMethodType.GET)
				{
					return new RestResponseContext(HttpStatusCode.OK, type, MapSingle(type as RestStructuredType, container));
				}
			}

			// Any method and type pair not answered above ends here as 405, for example PUT
			// anywhere or DELETE on an entity set.
			throw new RestMethodNotSupportedException();
		}

		/// <summary>
		/// Writes one $expand'ed property. Handle is run again with GET on the selector's relative
		/// path, starting from the entry's resource, so expansion uses the same navigation rules as
		/// URLs. Collection results get the nested query options applied and are written as a named
		/// collection, a single entry as a nested object, and anything else as null.
		/// </summary>
		private void WriteProperty(RestRequestContext context, RestMappedEntry value, RestPropertyWriter writer, RestPropertySelector selector, RestProperty property)
		{
			var expanded = Handle(context, RestMethodType.GET, selector.Path, value.Resource, null);

			if (expanded.Value is RestEntrySet)
			{
				var set = ProcessQueryOptions(context, expanded, selector.Query);

				writer.WriteStartCollection(property.Name, set);

				foreach (RestEntry item in set.Entries)
				{
					WriteValue(context, item as RestMappedEntry, writer, selector);
				}

				writer.WriteEnd();
				writer.WriteEnd();
				return;
			}

			if (expanded.Value is RestEntry)
			{
				writer.WriteStartObject(property.Name);
				WriteValue(context, expanded.Value as RestMappedEntry, writer, selector);
				writer.WriteEnd();
				return;
			}

			writer.WriteProperty(property.Name, null);
		}

		/// <summary>
		/// Writes one entry. Entity annotations are fetched per entry before its properties are
		/// written. The callback runs for each readable property: it expands selected properties,
		/// and only at Full metadata level it adds set annotations of navigation collections as
		/// "Property@name" values. Errors while reading those annotations are swallowed so that one
		/// property cannot stop the entry from being written.
		/// </summary>
		private void WriteValue(RestRequestContext context, RestMappedEntry value, RestPropertyWriter writer, RestPropertySelector selector)
		{
			var entity = value.Resource as IRestEntity;

			if (entity != null)
			{
				value.Set(entity.GetAnnotations(context));
			}

			writer.WriteProperties(value, selector, RestPropertyAccessFlags.Read, (entry, property, propertySelector) =>
			{
				if (propertySelector != null && propertySelector.Expand)
				{
					WriteProperty(context, entry, writer, propertySelector, property);
					return;
				}

				if (context.Metadata != ODataMetadataLevel.Full)
				{
					return;
				}

				try
				{
					if (property.Navigation is RestEntityCollectionType || property.Navigation is RestEntitySetType)
					{
						var container = property.Value as IRestReadOnlyEntityCollection;

						if (container != null)
						{
							foreach (var anno in container.GetAnnotations(context, (property.Navigation as RestReferenceType).Reference.setAnnotations))
							{
								writer.WriteProperty(property.Name + "@" + anno.Name, anno.Value);
							}
						}
					}
				}
				catch { }
			});

			writer.WriteEnd();
		}

		/// <summary>
		/// Upper-bound binary search over [index, index+length). It returns the first position
		/// whose element compares greater than value, so equal elements keep their arrival order
		/// when inserted there. Example: for [1,3,3,5] and value 3, left moves to 2, then to 3,
		/// then 5 &gt; 3 stops it, giving 3.
		/// </summary>
		internal static int BinarySearch<T>(IList<T> list, int index, int length, T value, IComparer<T> comparer)
		{
			int left = index;
			int right = index + length - 1;

			while (left <= right)
			{
				int pos = left + ((right - left) >> 1);

				if (comparer.Compare(list[pos], value) <= 0)
				{
					left = pos + 1;
				}
				else
				{
					right = pos - 1;
				}
			}

			return left;
		}

		private RestEntrySet ProcessQueryOptions(RestRequestContext context, RestResponseContext response, RestQuery query)
		{
			var result = response.Value as RestEntrySet;

			if (result.Processed)
			{
				if (query.ParseCount())
				{
					result.AddAnnotation(new RestIntAnnotation("@count", result.Count));
				}

				return result;
			}

			// The largest page returned at once; @next_url advances $skiptoken by this amount.
			const int limit = 2000;
			int skipToken;

			var top = query.ParseTop() ?? Int32.MaxValue;
			var skip = query.ParseSkip().GetValueOrDefault();

			// A missing or non-numeric $skiptoken counts as 0.
			if (!Int32.TryParse(query.ParseSkipToken(), out skipToken))
			{
				skipToken = 0;
			}

			var select = new RestOrderBy(query.ParseOrderBy());
			var filter = new RestEntryFilter(query.ParseFilter());
			var search = new RestSearchExpression(query.ParseSearch());

			// Window arithmetic: $skip=10, $top=5000 with no token gives start 10 and length
			// min(5000, 2000) = 2000. The next page, with token 2000, gives start 2010 and length
			// min(3000, 2000) = 2000.
			var start = skip + skipToken;
			var length = Math.Min(top - skipToken, limit);

			// Clamps negative values, such as a negative $skip or a token larger than $top, so the
			// list capacity and the ranges below stay valid.
			if (start < 0)
			{
				start = 0;
			}

			if (length < 0)
			{
				length = 0;
			}

			var count = 0;
			var items = new List<RestEntry>(length);

			foreach (RestEntry item in result.Entries)
			{
				if (filter.Match(item, RestFilterFlags.Default) && search.Match(item))
				{
					// Ordered results are kept sorted by insertion. A candidate is discarded only
					// when its position would fall at or past start+length, and the list is
					// trimmed to the window after the loop.
					if (select.IsOrdered)
					{
						int index = BinarySearch<RestEntry>(items, 0, items.Count, item, select.Comparer);

						if (index < length + start)
						{
							items.Insert(index, item);
						}
					}
					else if (count >= start && items.Count < length)
					{
						items.Add(item);
					}

					count++;
				}
			}

			if (select.IsOrdered)
			{
				if (start > 0)
				{
					items.RemoveRange(0, Math.Min(items.Count, start));
				}

				if (items.Count > length)
				{
					items.RemoveRange(length, items.Count - length);
				}
			}

			result.Count = count;
			result.Entries = items;

			if (query.ParseCount())
			{
				result.AddAnnotation(new RestIntAnnotation("@count", result.Count));
			}

			// More matches remain beyond the window. A next link is added when there was no $top,
			// or when $top reaches past this window. Example: 4500 matches and no options give a
			// window of 0..2000 and a link with $skiptoken=2000.
			if (count > start + length)
			{
				if (top == Int32.MaxValue || (skip + top > start + length))
				{
					// The request path without its leading "/" is appended to the service path,
					// and the original query is copied with $skiptoken replaced.
					var path = context.Path.ToString().Substring(1);
					var nextQuery = new System.Collections.Specialized.NameValueCollection(context.Query);

					nextQuery["$skiptoken"] = (skipToken + limit).ToString();

					result.AddAnnotation(new RestStringAnnotation("@next_url", this.path + path + "?" + this.GetQueryString(nextQuery)));
				}
			}

			result.Processed = true;

			return result;
		}

		/// <summary>
		/// Copies the response's headers and status into the result, then writes the body in one of
		/// several forms. filter is the raw query string, which is parsed again here for counting,
		/// paging and $select/$expand.
		/// </summary>
		private void WriteResult(RestRequestContext context, RestResponseContext response, string filter, RestResult result, bool compress = false)
		{
			var value = response.Value;

			result.headers.Add(response.headers);
			result.status = response.status;

			// No body for 204s, or when there is neither a type nor a value.
			if (response.status == HttpStatusCode.NoContent || (response.type == null && value == null))
			{
				result.status = HttpStatusCode.NoContent;

				return;
			}

			// A stream value is copied as it is, gzipped when the client accepts it and the stream
			// isn't Stream.Null. Disposing the output completes the gzip wrapper before the
			// response is closed.
			if (value is Stream) // Raw stream value?
			{
				var output = result.stream;

				if (compress && value != Stream.Null)
				{
					result.headers["Content-Encoding"] = "gzip";
					output = new GZipStream(output, CompressionMode.Compress);
				}

				using (output)
				{
					(value as Stream).CopyTo(output);
				}
			}
			else
			{
				if (response.ResultFormat == RestOutputFormat.Raw)
				{
					// Raw ($value) output: with no type the result is 204; a value type is written
					// as the UTF-8 text of ToString, and a null value gives 204.
					if (response.type == null)
					{
						result.status = HttpStatusCode.NoContent;

						return;
					}

					if (response.type.@class == RestClass.Value)
					{
						if (value != null)
						{
							var output = result.stream;

							if (compress && value != Stream.Null)
							{
								result.headers["Content-Encoding"] = "gzip";
								output = new GZipStream(output, CompressionMode.Compress);
							}

							var data = Encoding.UTF8.GetBytes(value.ToString());

							using (output)
							{
								output.Write(data, 0, data.Length);
							}
						}
						else
						{
							result.status = HttpStatusCode.NoContent;
						}

						return;
					}

					// Downloading an entity that provides a stream: this branch handles
					// Last-Modified, conditional requests, Content-Disposition and byte ranges.
					if (response.type.@class == RestClass.Entity && ((value as RestEntry).Resource is IRestStreamProvider))
					{
						var entry = (value as RestEntry).Resource as IRestStreamProvider;
						DateTime modified;

						try
						{
							modified = entry.LastModified;
							// The time is formatted as given, with a literal GMT suffix and no
							// time-zone conversion.
							var lastModifiedStr = modified.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'");

							result.headers["Last-Modified"] = lastModifiedStr;

							var modifiedSince = context.Headers["If-Modified-Since"];

							if (modifiedSince != null)
							{
								// Parsing the formatted string again drops fractions of a second,
								// so a value of 12:00:00.750 equals an If-Modified-Since of
								// 12:00:00. Only exact equality gives 304, and any parse error is
								// ignored.
								modified = DateTime.Parse(lastModifiedStr);

								if (modified.CompareTo(DateTime.Parse(modifiedSince)) == 0)
								{
									result.status = HttpStatusCode.NotModified;

									return;
								}
							}
						}
						catch (Exception) { }

						// A "name" query parameter overrides the file name shown to the client.
						// The content type falls back to a type guessed from the stored file name,
						// then to application/octet-stream.
						var name = context.Query["name"] ?? entry.FileName;
						var storedName = entry.FileName;
						result.contentType = entry.ContentType ?? (!String.IsNullOrEmpty(storedName) ? MimeTypes.GetMime(storedName).Type : "application/octet-stream");

						if (context.Method == RestMethodType.GET || context.Method == RestMethodType.POST)
						{
							// The file name is quoted and escaped by QuoteFileName; IsInline
							// decides between inline and attachment.
							result.headers["Content-Disposition"] = (entry.IsInline(context) ? "inline" : "attachment") + (name != null ? "; filename=" + QuoteFileName(name) : "");
						}

						var content = entry.GetStream(context);
						var length = entry.Length;

						// A negative Length means the size is unknown, so no length is set.
						if (length >= 0)
						{
							result.length = length;
						}

						// A missing or empty stream, or a known length of 0, gives 204 with no
						// body.
						if (content == null || content == Stream.Null || length == 0)
						{
							result.status = HttpStatusCode.NoContent;

							return;
						}

						// Ranges are served only for a seekable stream of known length. An
						// If-Range date that differs or cannot be parsed marks the range invalid,
						// and the full resource is then sent with Accept-Ranges.
						if (content.CanSeek && entry.Length != -1)
						{
							var ranges = context.Headers.Get("Range");

							if (ranges != null)
							{
								var valid = true;

								try
								{
									modified = entry.LastModified;
									var lastModifiedStr = modified.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'");

									var modifiedSince = context.Headers["If-Range"];

									if (modifiedSince != null)
									{
										modified = DateTime.Parse(lastModifiedStr);

										if (modified.CompareTo(DateTime.Parse(modifiedSince)) != 0)
										{
											valid = false;
										}
									}
								}
								catch (Exception) { valid = false; }

								var rangeMatch = RangeRegex.Match(ranges);

								if (valid && rangeMatch.Success && rangeMatch.Groups.Count == 3)
								{
									// Examples on a length of 1000: "bytes=0-99" gives 0..99,
									// "bytes=500-" gives 500..999, the suffix form "bytes=-200"
									// gives 800..999, and "bytes=-" gives 0..999.
									var start = rangeMatch.Groups[1].Length == 0 ? 0 : long.Parse(rangeMatch.Groups[1].Value);
									var end = rangeMatch.Groups[2].Length == 0 ? entry.Length - 1 : long.Parse(rangeMatch.Groups[2].Value);

									if (rangeMatch.Groups[1].Length == 0 && rangeMatch.Groups[2].Length != 0)
									{
										start = Math.Max(0, entry.Length - end);
										end = entry.Length - 1;
									}

									if (end < start || start >= entry.Length || end >= entry.Length)
									{
										result.headers.Add("Content-Range: bytes */" + entry.Length.ToString());
										result.status = HttpStatusCode.RequestedRangeNotSatisfiable;

										return;
									}

									var rangeLength = end - start + 1;
									result.status = HttpStatusCode.PartialContent;

									result.headers.Add(string.Format("Content-Range: bytes {0}-{1}/{2}", start, end, entry.Length));

									result.length = rangeLength;

									// The body is sent only for GET. The loop reads at most the
									// bytes still owed, in 81920-byte chunks, and Read returns 0
									// once rangeLength reaches 0, which ends it.
									if (context.Method == RestMethodType.GET)
									{
										byte[] buffer = new byte[81920];
										int read = 0;

										using (content)
										{
											if (start != 0)
											{
												content.Seek(start, SeekOrigin.Begin);
											}

											while ((read = content.Read(buffer, 0, (int) (rangeLength > buffer.Length ? buffer.Length : rangeLength))) != 0)
											{
												result.stream.Write(buffer, 0, read);
												rangeLength -= read;
											}
										}
									}

									return;
								}
								else if (!valid)
								{
									result.headers.Add("Accept-Ranges: bytes");
								}
							}
							else
							{
								result.headers.Add("Accept-Ranges: bytes");
							}
						}

						// Full download: status 200 and the whole stream copied, then disposed.
						result.status = HttpStatusCode.OK;

						using (content)
						{
							content.CopyTo(result.stream);
						}

						return;
					}

					// Raw output was requested for a complex type or an entity without a stream
					// provider.
					throw new RestBadRequestException("Unable to process raw (\"/$value\") query for complex types");
				}

				// $count output is plain digits. An entry set is filtered first, so the count
				// honours $filter and $search but not paging; an ICollection uses its Count, and
				// any other enumerable is walked.
				if (response.ResultFormat == RestOutputFormat.Count)
				{
					if (response.type == null || !(response.Value is System.Collections.IEnumerable))
					{
						throw new RestBadRequestException("Cannot count, value is not collection?");
					}

					var options = new RestQueryOptions(response.type as RestStructuredType, filter);
					int count = 0;

					if (response.Value is RestEntrySet)
					{
						count = ProcessQueryOptions(context, response, options).Count;
					}
					else if (response.Value is System.Collections.ICollection)
					{
						count = (response.Value as System.Collections.ICollection).Count;
					}
					else if (response.Value is System.Collections.IEnumerable)
					{
						foreach (var val in response.Value as System.Collections.IEnumerable)
						{
							count++;
						}
					}

					var output = Encoding.UTF8.GetBytes(count.ToString());
					result.stream.Write(output, 0, output.Length);

					return;
				}

				result.contentType = "application/json";
				var stream = result.stream;

				// Values, untyped results and nulls are written as plain JSON without the entry
				// machinery.
				if (response.type == null || response.type.@class == RestClass.Value || value == null)
				{
					if (compress)
					{
						result.headers["Content-Encoding"] = "gzip";
						stream = new GZipStream(stream, CompressionMode.Compress);
					}

					var writer = new RestJsonWriter(stream);

					writer.Write(value);

					return;
				}

				// $select and $expand from the query string decide which properties WriteValue
				// writes and which it expands.
				var query = new RestQueryOptions(response.type as RestStructuredType, filter);
				var property = new RestPropertySelector(query.ParseSelectAndExpand());

				if (response.Value is RestEntrySet)
				{
					// Paging and filtering run before any output, then the set context is opened
					// and each entry written in order.
					var set = this.ProcessQueryOptions(context, response, query);

					var enumerator = set.Entries.GetEnumerator();
					var current = enumerator.MoveNext() ? enumerator.Current : null;

					if (compress)
					{
						result.headers["Content-Encoding"] = "gzip";
						stream = new GZipStream(stream, CompressionMode.Compress);
					}

					var writer = new RestJsonWriter(stream).CreatePropertyWriter();

					using (stream)
					{
						writer.WriteStartContext(set);

						if (current != null)
						{
							WriteValue(context, current as RestMappedEntry, writer, property);

							while (enumerator.MoveNext())
							{
								WriteValue(context, enumerator.Current as RestMappedEntry, writer, property);
							}
						}

						writer.WriteEnd();
					}
				}
				else
				{
					if (compress)
					{
						result.headers["Content-Encoding"] = "gzip";
						stream = new GZipStream(stream, CompressionMode.Compress);
					}

					var writer = new RestJsonWriter(stream).CreatePropertyWriter();

					// A single entry or complex value is written as one object.
					using (stream)
					{
						WriteValue(context, (response.Value as RestMappedEntry), writer, property);
					}
				}
			}
		}

		/// <summary>
		/// Builds a quoted filename value: control characters are dropped, and quotes and
		/// backslashes are escaped with a backslash. Example: a"b\c becomes "a\"b\\c".
		/// </summary>
		private static string QuoteFileName(string name)
		{
			var builder = new StringBuilder(name.Length + 2);

			builder.Append('"');

			foreach (var c in name)
			{
				if (char.IsControl(c))
				{
					continue;
				}

				if (c == '"' || c == '\\')
				{
					builder.Append('\\');
				}

				builder.Append(c);
			}

			builder.Append('"');

			return builder.ToString();
		}

		/// <summary>
		/// Resolves a reference to an entity. "$n" names an entity created earlier in the current
		/// batch change set under Content-ID n. Any other value must be a full URL of this service
		/// and is run through Handle. A missing or wrongly typed result gives 400.
		/// </summary>
		internal T GetEntity<T>(RestRequestContext context, string href) where T : class, IRestEntity
		{
			if (href.StartsWith("$"))
			{
				var changeSet = context.ChangeSet;

				if (changeSet == null)
				{
					throw new RestBadRequestException("No?");
				}

				object value;

				if ((value = changeSet.Get(href, out href)) == null)
				{
					throw new RestBadRequestException("Unable to locate reference");
				}

				if ((value is T) == false)
				{
					throw new RestBadRequestException("Wrong type?");
				}

				return value as T;
			}

			var result = Handle(context, href).Value as RestEntry;

			if (result == null)
			{
				throw new RestBadRequestException("Unable to locate reference");
			}

			if ((result.Resource is T) == false)
			{
				throw new RestBadRequestException("Wrong type?");
			}

			return result.Resource as T;
		}

		/// <summary>
		/// Runs a service URL as a nested GET-style request in a derived context. The URL must
		/// start with the service path and have no query string. It is cut back to a path starting
		/// with "/" and parsed from the root type in Normal mode; the derived context is disposed
		/// after use.
		/// </summary>
		internal RestResponseContext Handle(RestRequestContext context, string path)
		{
			if (!path.StartsWith(this.path))
			{
				throw new RestBadRequestException("Invalid URI?");
			}

			else if (path.IndexOf('?') != -1)
			{
				throw new RestBadRequestException("Invalid URI?");
			}

			path = path.Substring(this.path.Length - 1);

			var value = Root(context.Session);

			if (value == null)
			{
				throw new RestBadRequestException("Root does not resolve?");
			}

			var type = model.Get(value) as RestStructuredType;

			using (var unparser = new RestRequestContext(context, RestPath.Parse(type, path, RestPathMode.Normal)))
			{
				return Handle(unparser, value, type);
			}
		}

		/// <summary>
		/// Denial throws UnauthorizedAccessException, which the per-part catch in the batch loop
		/// reports as a 500 part. Inside a change set it also prevents the commit.
		/// </summary>
		private void CheckBatchPartAccess(HttpContext httpContext, string queryPath)
		{
			if (securityHandler != null && securityHandler(httpContext, httpContext.Session, queryPath) == false)
			{
				throw new UnauthorizedAccessException();
			}
		}

		/// <summary>
		/// Called before Handle for every normal request and every batch part.
		/// </summary>
		protected virtual void BeginRequest(RestRequestContext request)
		{
			return;
		}

		/// <summary>
		/// Runs in a finally block, so it is called even when handling or writing fails.
		/// </summary>
		protected virtual void EndRequest(RestRequestContext request)
		{
			return;
		}

		protected sealed override void HandleRequest(HttpContext httpContext)
		{
			var request = httpContext.Request;
			var response = httpContext.Response;

			try
			{
				if (crossDomain == true)
				{
					response.AddHeader("Access-Control-Allow-Origin", "*");
					response.AddHeader("Access-Control-Allow-Methods", string.Join(", ", methods));
					response.AddHeader("Access-Control-Allow-Headers", string.Join(", ", headers));
				}

				// Strips the service prefix, keeping its final slash, and drops the query string,
				// giving the path handed to the security handler and the parser.
				string queryPath = request.RawUrl.Substring(path.Length - 1);

				int indexQuestion = queryPath.IndexOf('?');
				if (indexQuestion != -1)
				{
					queryPath = queryPath.Substring(0, indexQuestion);
				}

				if (securityHandler != null)
				{
					// A denied request gets 403 with no body.
					if (securityHandler(httpContext, httpContext.Session, queryPath) == false)
					{
						response.StatusCode = HttpStatusCode.Forbidden;

						return;
					}
				}

				// OPTIONS is answered after the security check, with status 200 and only the CORS
				// headers.
				if (request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
				{
					response.StatusCode = HttpStatusCode.OK;

					return;
				}

				// A substring test on Accept-Encoding; no quality values are parsed.
				bool compress = (request.Headers.Get("Accept-Encoding") ?? "").IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0;

				var root = Root(httpContext.Session);

				if (root == null)
				{
					throw new RestBadRequestException("Root does not resolve?");
				}

				var type = model.Get(root) as RestStructuredType;

				// A $batch must be multipart/mixed with a boundary. The reply is 202 and uses the
				// same boundary. Each part is handled on its own, and a failed part is written as
				// its own error part while the loop continues.
				if (string.Equals(queryPath, "$batch"))
				{
					var changeSet = new RestBatchContext(request, httpContext.Session);
					var contentHeader = request.Headers["Content-Type"];

					if (contentHeader == null)
					{
						throw new RestBadRequestException("Content-Type is missing");
					}

					var contentType = new ContentType(contentHeader);

					if (!string.Equals(contentType.MediaType, "multipart/mixed"))
					{
						throw new RestBadRequestException("Only content type multipart/mixed is supported in a batch request");
					}

					if (string.IsNullOrEmpty(contentType.Boundary))
					{
						throw new RestBadRequestException("Boundry is missing in Content-Type");
					}

					var batch = new MultipartDecoder(contentType.Boundary, request.InputStream);

					response.StatusCode = HttpStatusCode.Accepted;
					response.ContentType = "multipart/mixed; charset=utf-8; boundary=" + contentType.Boundary;

					var responseStream = response.OutputStream;

					if (compress)
					{
						response.Headers["Content-Encoding"] = "gzip";
						responseStream = new GZipStream(responseStream, CompressionMode.Compress);
					}

					using (responseStream)
					{
						var delta = new Delta(contentType.Boundary, responseStream);

						while (batch.Next())
						{
							contentType = new ContentType(batch.ContentType);

							try
							{
								// A nested change set runs inside one transaction, and its replies
								// are written to an in-memory buffer. The buffer is copied to the
								// outer response only after Commit, so a failing change set yields
								// a single error part instead of partial output.
								if (string.Equals(contentType.MediaType, "multipart/mixed"))
								{
									if (string.IsNullOrEmpty(contentType.Boundary))
									{
										throw new RestBadRequestException("Boundry is missing in Content-Type");
									}

									var changeSet2 = new MultipartDecoder(contentType.Boundary, batch);

									using (var buffer = new MemoryStream())
									{
										var delta2 = new Delta(contentType.Boundary, buffer, false);

										using (var trans = Begin())
										{
											if (trans == null)
											{
												throw new RestBadRequestException("No transaction");
											}

											var subChangeSet = new RestChangeSetContext(changeSet, trans);

											while (changeSet2.Next())
											{
												contentType = new ContentType(changeSet2.ContentType);

												if (!string.Equals(contentType.MediaType, "application/http"))
												{
													throw new RestBadRequestException("Sub bodys in batch formdata must have Content-Type application/http or multipart/mixed");
												}

												var subRequest = WebServer.HttpRequestStream.Parse(changeSet2, request.IsSecureConnection);
												// Only POST parts record their Content-ID, which
												// later parts can use as "$id" to reach the created
												// entity.
												var reference = subRequest.Method == "POST" ? changeSet2.Headers["Content-ID"] : null;

												object target = root;
												var localType = type;
												queryPath = subRequest.RawUrl;

												string queryPath2 = string.Empty;

												int queryIndex = queryPath.IndexOf('?');
												if (queryIndex != -1)
												{
													queryPath2 = queryPath.Substring(queryIndex + 1);
													queryPath = queryPath.Substring(0, queryIndex);
												}

												// Paths starting with "$" begin at an entity created
												// earlier in this change set; Get returns that
												// entity and passes the rest of the path back
												// through queryPath.
												if (queryPath.StartsWith("$"))
												{
													CheckBatchPartAccess(httpContext, queryPath);
													target = subChangeSet.Get(queryPath, out queryPath);
													localType = model.Get(target) as RestStructuredType;
												}
												else
												{
													queryPath = queryPath.Substring(this.path.Length - 1);
													CheckBatchPartAccess(httpContext, queryPath);
												}

												using (var context = new RestRequestContext(this, subChangeSet, subRequest, RestPath.Parse(localType, queryPath, RestPathMode.Batch)))
												{
													BeginRequest(context);
													try
													{
														var subResponse = Handle(context, target, localType);
														int newId;

														// After a 201 with a numeric Content-ID, e.g. 1, the
														// created resource is stored as "$1" for the
														// following parts and for GetEntity.
														if (subResponse.status == HttpStatusCode.Created && !String.IsNullOrWhiteSpace(reference) && int.TryParse(reference, out newId))
														{
															subChangeSet.changeSet["$" + newId] = (subResponse.Value is RestEntry ? (subResponse.Value as RestEntry).Resource : subResponse.Value);
														}

														delta2.Headers.Add("Content-Type", "application/http");
														delta2.Headers.Add("Content-Transfer-Encoding", "binary");

														var result = new RestStreamResult(new HttpResponseStream(delta2));
														WriteResult(context, subResponse, queryPath2, result, false);
														result.Complete();
													}
													catch (Exception e)
													{
														LogManager.Write(LogLevel.Critical, "REST service failed (HandleRequest)", e);

														throw;
													}
													finally
													{
														EndRequest(context);
													}
												}

												// Moves the buffered encoder on to its next part.
												delta2.Next();
											}

											// Reached only when no part threw; otherwise the
											// transaction is disposed without Commit.
											trans.Commit();
										}

										// The outer part declares the nested boundary and then
										// receives the buffered nested multipart body.
										delta.Headers.Add("Content-Type", "multipart/mixed; charset=utf-8; boundary=" + delta2.Boundry);
										delta.Headers.Add("Content-Transfer-Encoding", "binary");
										delta2.Close();

										buffer.Position = 0;
										buffer.CopyTo(delta);
									}
								}
								else if (string.Equals(contentType.MediaType, "application/http"))
								{
									// A single request in a batch uses the batch context and the
									// root directly, without a transaction.
									var subRequest = WebServer.HttpRequestStream.Parse(batch, request.IsSecureConnection);

									queryPath = subRequest.RawUrl.Substring(this.path.Length - 1);

									string queryPath2 = string.Empty;

									int queryIndex = queryPath.IndexOf('?');
									if (queryIndex != -1)
									{
										queryPath2 = queryPath.Substring(queryIndex + 1);
										queryPath = queryPath.Substring(0, queryIndex);
									}

									CheckBatchPartAccess(httpContext, queryPath);

									using (var context = new RestRequestContext(this, changeSet, subRequest, RestPath.Parse(type, queryPath, RestPathMode.Batch)))
									{
										BeginRequest(context);
										try
										{
											var subResponse = Handle(context, root, type);

											delta.Headers.Add("Content-Type", "application/http");
											delta.Headers.Add("Content-Transfer-Encoding", "binary");

											var result = new RestStreamResult(new HttpResponseStream(delta));
											WriteResult(context, subResponse, queryPath2, result, false);
											result.Complete();
										}
										catch (Exception e)
										{
											LogManager.Write(LogLevel.Critical, "REST service failed (HandleRequest)", e);
											throw;
										}
										finally
										{
											EndRequest(context);
										}
									}
								}
								else
								{
									throw new RestBadRequestException("Sub bodys in batch formdata must have Content-Type application/http or multipart/mixed");
								}
							}
							catch (Exception e)
							{
								delta.Headers.Add("Content-Type", "application/http");
								delta.Headers.Add("Content-Transfer-Encoding", "binary");
								var stream = new HttpResponseStream(delta);
								stream.ContentType = "application/json";
								stream.StatusCode = e is RestException ? (e as RestException).StatusCode : HttpStatusCode.InternalServerError;
								var writer = new RestJsonWriter(stream.OutputStream);
								writer.WriteError(e);
							}

							delta.Next();
						}

						// Closes the outer multipart body after the last part.
						delta.Close();
					}
				}
				else if (string.Equals(queryPath, "$metadata"))
				{
					// $metadata writes the model's XML description, gzipped when the client
					// accepts it.
					response.ContentType = "application/xml";
					response.StatusCode = HttpStatusCode.OK;
					Stream output = response.OutputStream;

					if (compress)
					{
						response.Headers["Content-Encoding"] = "gzip";
						output = new GZipStream(output, CompressionMode.Compress);
					}

					using (output)
					{
						model.WriteXml(output);
					}
				}
				else
				{
					// A normal request: the path is parsed from the root type, and the URL query
					// is passed to WriteResult as the filter string.
					using (var requestContext = new RestRequestContext(this, request, httpContext.Session, RestPath.Parse(type, queryPath, RestPathMode.Normal)))
					{
						BeginRequest(requestContext);
						try
						{
							var context = Handle(requestContext, root, type);

							WriteResult(requestContext, context, request.Url.Query, new RestResultWriter(response), compress);
						}
						catch (Exception e)
						{
							// Logged and rethrown so the outer catch writes the JSON error.
							LogManager.Write(LogLevel.Critical, "REST service failed (HandleRequest)", e);
							throw;
						}
						finally
						{
							EndRequest(requestContext);
						}
					}
				}
			}
			catch (Exception e)
			{
				// Errors become JSON bodies whose status comes from a RestException or is 500;
				// HEAD requests get the status without a body.
				response.ContentType = "application/json";
				response.StatusCode = e is RestException ? (e as RestException).StatusCode : HttpStatusCode.InternalServerError;

				var writer = new RestJsonWriter(response.OutputStream);

				if (!request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
				{
					writer.WriteError(e);
				}
			}

			// The response is closed on every path, and errors from Close are ignored.
			try { response.Close(); } catch { }
		}

		/// <summary>
		/// Returns false to deny. path is relative to the service path and has no query string.
		/// </summary>
		public delegate bool RequestSecurityHandler(HttpContext httpContext, object session, string path);
	}
}

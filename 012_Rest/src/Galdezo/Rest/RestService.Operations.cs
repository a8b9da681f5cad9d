using Galdezo.Rest.Model;
using Galdezo.Rest.QueryParser;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Galdezo.Rest
{
    public abstract partial class RestService
    {
        /// <summary>
        /// Walks the path from the target (keys, properties, navigation links, operations, casts) and
        /// carries out the method on what it reaches.
        /// </summary>
        private async Task<RestResponse> ExecuteOperationAsync(HttpRestRequestContext context, RestMethodType method, RestPath path, object target, RestType targetType)
        {
            RestType type = targetType ?? this.model.Get(target, true);
            object last = null;
            RestType lastType = null;
            RestPathSegment segment = null;
            RestPathSegment lastSegment = null;
            RestOutputFormat format = RestOutputFormat.Default;

            for (int i = 0; i < path.Count; i++)
            {
                lastSegment = segment;
                segment = path[i];

                if (segment is RestPathRefSegment)
                    break;

                if (segment is RestPathCastSegment)
                {
                    type = segment.TypeReference;
                    continue;
                }

                if (target == null)
                    throw new RestResourceNotFoundException(lastSegment != null ? lastSegment.Name : segment.Name);

                if (segment is RestPathValueSegment || segment is RestPathCountSegment)
                    break;

                last = target;
                lastType = type;

                if (segment is RestPathKeySegment && target is IRestReadOnlyEntityCollection collection)
                {
                    target = collection.Get(context, segment.Name);
                    type = segment.TypeReference;
                }
                else if (segment is RestPathOperationSegment operation)
                {
                    object input = operation.Parameters;

                    if (operation.Kind == RestOperationKind.Action)
                    {
                        if (method != RestMethodType.POST)
                            throw new RestMethodNotSupportedException();

                        input = await context.ReadBodyAsync(true).ConfigureAwait(false);
                        method = RestMethodType.GET;
                    }

                    try
                    {
                        target = operation.Type.Invoke(target, operation.Type.MapParameters(context, input));
                    }
                    catch (Exception exception)
                    {
                        if (operation.Kind == RestOperationKind.Action)
                            this.OnAudit(context, last, AuditOperationType.Action, operation.Type, input, exception);
                        throw;
                    }

                    if (operation.Kind == RestOperationKind.Action)
                        this.OnAudit(context, last, AuditOperationType.Action, operation.Type, input);

                    type = operation.TypeReference;
                    format = operation.Type.Format;
                }
                else if (segment is RestPathPropertySegment property)
                {
                    // POST on a navigation link to an entity sets the link (below).
                    if (method == RestMethodType.POST && i == path.Count - 1 && segment is RestPathNavigationSegment && property.TypeReference is RestEntityType)
                        break;

                    target = property.Type.GetValue(target);
                    type = property.TypeReference;
                }
                else if (segment is RestPathOpenPropertySegment && target is IDictionary<string, object> open)
                {
                    target = open.TryGetValue(segment.Name, out object value) ? value : null;
                    type = this.model.Get(target, false);
                }
                else
                    throw new RestResourceNotFoundException(segment.Name);
            }

            if (target == null)
            {
                if (type == null || format == RestOutputFormat.Raw)
                    return new RestResponse(HttpStatusCode.NoContent);

                if (!(lastType is RestEntitySetType) && method == RestMethodType.GET)
                    return new RestResponse(HttpStatusCode.OK, type, null);

                throw new RestResourceNotFoundException(path.Count > 0 ? path.Last.Name : "/");
            }

            if (type is RestEntityType entityType)
            {
                IRestEntity entity = target as IRestEntity;

                if (method == RestMethodType.GET)
                {
                    return new RestResponse(HttpStatusCode.OK, type, this.MapObject(entityType, target))
                    {
                        OutputFormat = segment is RestPathValueSegment ? RestOutputFormat.Raw : format
                    };
                }
                else if (method == RestMethodType.PATCH)
                {
                    RestEntry input = await context.ReadBodyAsync(false).ConfigureAwait(false) as RestEntry;

                    try
                    {
                        entity = entity.Patch(context, input);
                    }
                    catch (Exception exception)
                    {
                        this.OnAudit(context, target, AuditOperationType.Update, input, exception);
                        throw;
                    }

                    this.OnAudit(context, entity, AuditOperationType.Update, input);

                    return new RestResponse(HttpStatusCode.OK, type, this.MapEntity(entityType, entity));
                }
                else if (method == RestMethodType.DELETE)
                {
                    try
                    {
                        entity.Delete(context);
                    }
                    catch (Exception exception)
                    {
                        this.OnAudit(context, entity, AuditOperationType.Delete, null, exception);
                        throw;
                    }

                    this.OnAudit(context, entity, AuditOperationType.Delete);

                    return new RestResponse(HttpStatusCode.NoContent);
                }
                else if (method == RestMethodType.POST && segment is RestPathNavigationSegment && lastType is RestEntityType)
                {
                    try
                    {
                        IRestEntity parent = last as IRestEntity;
                        object input = await context.ReadBodyAsync(false).ConfigureAwait(false);
                        IRestEntity value = segment.TypeReference.Create(input) as IRestEntity;

                        if (value == null)
                            throw new RestBadRequestException();

                        parent.Set(context, segment.Name, value);
                        this.OnAudit(context, parent, AuditOperationType.Update, input);

                        return new RestResponse(HttpStatusCode.Created, segment.TypeReference, this.MapEntity(segment.TypeReference as RestEntityType, value));
                    }
                    catch (NotImplementedException)
                    {
                    }
                }
            }
            else if (type is RestEntityCollectionType || type is RestEntitySetType)
            {
                RestEntityType itemType = (type as RestCollectionType).ItemType as RestEntityType;

                if (segment is RestPathRefSegment && target is IRestEntityCollection links)
                {
                    if (method == RestMethodType.POST)
                    {
                        RestEntry input = await context.ReadBodyAsync(false).ConfigureAwait(false) as RestEntry;

                        if (input == null)
                            throw new RestBadRequestException();

                        if (!input.TryGetAnnotation("id", out IRestAnnotation link) || link.Value == null)
                            throw new RestBadRequestException("Missing @id, don't know what resource to add");

                        IRestEntity entity = await this.GetEntityAsync<IRestEntity>(context, link.Value.ToString()).ConfigureAwait(false);

                        links.Add(context, entity);
                        this.OnAudit(context, entity, AuditOperationType.Add, input);

                        return new RestResponse(HttpStatusCode.NoContent);
                    }
                    else if (method == RestMethodType.DELETE)
                    {
                        string id = context.Query["$id"];

                        if (string.IsNullOrEmpty(id))
                            throw new RestBadRequestException("Missing $id, don't know what resource to remove");

                        IRestEntity entity = await this.GetEntityAsync<IRestEntity>(context, id).ConfigureAwait(false);

                        links.Remove(context, entity);
                        this.OnAudit(context, entity, AuditOperationType.Remove);

                        return new RestResponse(HttpStatusCode.NoContent);
                    }
                }
                else if (method == RestMethodType.GET && target is IRestReadOnlyEntityCollection collection)
                {
                    AnnotationSet set = new AnnotationSet();
                    RestQueryParser query = new RestQueryParser(itemType, context.Query);

                    if (collection is IRestQueryable queryable && queryable.UseQuery)
                    {
                        set.Entries = new List<RestEntry>(this.MapEntities(itemType, queryable.List(context, query, out int count)));
                        set.Depth = count;
                        set.IsEnabled = true;
                    }
                    else if (query.ParseTop() == 0 && (query.ParseSkip() ?? 0) == 0 && !query.ParseCount())
                        set.Entries = Array.Empty<RestEntry>();
                    else
                        set.Entries = this.MapEntities(itemType, collection.List(context));

                    set.AddRange(collection.GetAnnotations(context, itemType.NativeType));

                    return new RestResponse(HttpStatusCode.OK, itemType, set)
                    {
                        OutputFormat = segment is RestPathCountSegment ? RestOutputFormat.Count : format
                    };
                }
                else if (method == RestMethodType.POST && target is IRestEntitySet entitySet)
                {
                    object input = await context.ReadBodyAsync(false).ConfigureAwait(false);
                    IRestEntity entity;

                    try
                    {
                        entity = input is Stream stream ? entitySet.Create(context, stream) : entitySet.Add(context, type.Create(input) as IRestEntity);
                    }
                    catch (Exception exception)
                    {
                        this.OnAudit(context, target, AuditOperationType.Create, input, exception);
                        throw;
                    }

                    if (entity == null)
                        throw new RestBadRequestException();

                    this.OnAudit(context, entity, AuditOperationType.Create, input);

                    return new RestResponse(HttpStatusCode.Created, itemType, this.MapEntity(itemType, entity));
                }
            }
            else if (type is RestCollectionType collectionType)
            {
                if (method == RestMethodType.GET)
                {
                    object items = collectionType.ItemType is RestComplexType complexType
                        ? new AnnotationSet() { Entries = this.MapItems(complexType, target as IEnumerable) }
                        : target;

                    return new RestResponse(HttpStatusCode.OK, collectionType.ItemType, items)
                    {
                        OutputFormat = segment is RestPathCountSegment ? RestOutputFormat.Count : format
                    };
                }
            }
            else if (type is RestComplexType complexType)
            {
                if (method == RestMethodType.GET)
                    return new RestResponse(HttpStatusCode.OK, type, this.MapObject(complexType, target));
            }
            else if (method == RestMethodType.GET)
            {
                return new RestResponse(HttpStatusCode.OK, type, target)
                {
                    OutputFormat = segment is RestPathValueSegment ? RestOutputFormat.Raw : format
                };
            }

            throw new RestMethodNotSupportedException();
        }
    }
}

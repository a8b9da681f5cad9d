/*
 * Serializes a RestEntry and its nested entries as JSON through one shared JsonStreamWriter, with
 * a synchronous and an asynchronous path that mirror each other step for step. WriteStart opens an
 * object and writes the entry's annotations as "rp:"-prefixed keys. It then walks the properties:
 * navigation properties go to a caller callback, and the others are written only when the selector
 * yields a child selector for them. Nested entries and entry collections recurse with that child
 * selector. Each WriteStart leaves its object open, so the caller must pair it with WriteEnd.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Galdezo.Json;

namespace Galdezo.Rest
{
    public class RestEntryWriter
    {
        protected readonly JsonStreamWriter writer;
        /// <summary>
        /// Set to Resource when WriteStart or WriteStartAsync begins at the writer's top level
        /// (Depth 0).
        /// </summary>
        protected RestEntryWriterType type;

        public RestEntryWriter(JsonStreamWriter writer) => this.writer = writer;

        /// <summary>
        /// Writes only a property name; the caller writes the value that follows.
        /// </summary>
        public void WriteStart(string key)
        {
            writer.WriteKey(key);
        }

        public Task WriteStartAsync(string key)
        {
            return this.writer.WriteKeyAsync(key);
        }

        public void WriteKeyValue(string key, object value)
        {
            this.writer.WriteKeyValue(key, value);
        }

        public Task WriteKeyValueAsync(string key, object value)
        {
            return this.writer.WriteKeyValueAsync(key, value);
        }

        /// <summary>
        /// flags filters the properties through GetProperties, and markdownOutput is passed to
        /// ContentFormatter for collection values. The selector decides which non-navigation
        /// properties, and their annotations, are written.
        /// </summary>
        public void WriteStart(RestEntry entry, RestEntrySelector selector, RestPropertyAccessFlags flags = RestPropertyAccessFlags.Read, Action<RestMappedEntry, RestProperty, RestEntrySelector> navigationPropertyHandler = null, RestMarkdownOutput markdownOutput = RestMarkdownOutput.Markdown)
        {
            if(writer.Depth == 0)
            {
                type = RestEntryWriterType.Resource;
            }

            writer.WriteStartObject();

            foreach(var annotation in entry.Annotations)
            {
#pragma warning disable CA1305
#pragma warning disable CA1308
                // Entry annotations come before any property; an annotation named type becomes the
                // key "rp:type".
                writer.WriteKeyValue("rp:" + annotation.Name, annotation.Value);
#pragma warning restore CA1308
#pragma warning restore CA1305
            }

            foreach(var property in entry.GetProperties(flags))
            {
                // The Try result is ignored; an unselected property leaves propertySelector null,
                // which skips it below. Navigation properties still reach the handler, possibly
                // with that null selector.
                selector.TryGetChildSelector(property, out var propertySelector);

                if(property.IsNavigation)
                {
                    // With no handler, navigation properties are dropped from the output. The
                    // entry is passed with an as-cast, so the handler gets null when the entry is
                    // not a RestMappedEntry.
                    if(navigationPropertyHandler != null)
                    {
                        navigationPropertyHandler(entry as RestMappedEntry, property, propertySelector);
                    }
                }
                else if(propertySelector != null)
                {
                    foreach(var annotation in property.Annotations)
                    {
#pragma warning disable CA1305
#pragma warning disable CA1308
                        // Property annotations are written just before the value, keyed by
                        // property name; for example, a property price with an annotation unit
                        // becomes "price-rp:unit".
                        writer.WriteKeyValue(property.Name + "-rp:" + annotation.Name, annotation.Value);
#pragma warning restore CA1308
#pragma warning restore CA1305
                    }

                    var value = property.Value;

                    // The collection check must come first, so that a sequence of entries is
                    // written as a JSON array of objects rather than taken as a plain value.
                    if(value is IEnumerable<RestEntry>)
                    {
                        writer.WriteKey(property.Name);

                        writer.WriteStartArray();

                        // Each element is opened and closed in turn with the same child selector.
                        foreach(var rse in value as IEnumerable<RestEntry>)
                        {
                            this.WriteStart(rse, propertySelector, flags, navigationPropertyHandler, markdownOutput);
                            this.WriteEnd();
                        }

                        // Two ends: one closes the array and one balances the WriteKey, matching
                        // the single-entry branch, which also ends once after its WriteKey.
                        writer.WriteEnd();
                        writer.WriteEnd();
                    }
                    else if(value is RestEntry)
                    {
                        var e = value as RestEntry;

                        writer.WriteKey(property.Name);

                        // The nested entry is given its type annotation and the entity's
                        // annotations for the current request context before recursion, so the
                        // recursive call emits them as "rp:" keys. This changes the entry object
                        // itself.
                        if(e.Resource is IRestEntity entity)
                        {
                            e.Set(e.Type.TypeAnnotation);
                            e.Set(entity.GetAnnotations(RestRequestContext.Current));
                        }

                        this.WriteStart(value as RestEntry, propertySelector, flags, navigationPropertyHandler, markdownOutput);
                        this.WriteEnd();

                        writer.WriteEnd();
                    }
                    else
                    {
                        // Collection values are rendered by ContentFormatter; if that throws, the
                        // value falls back to its ToString text, and null stays null. Other values
                        // are written unchanged.
                        if(property.IsCollection)
                        {
                            try
                            {
                                /* NB: Parse error shouldn't effect base value instantiation. */
                                value = ContentFormatter.Format(value, markdownOutput);
                            }
                            catch
                            {
                                value = value?.ToString();
                            }
                        }

                        writer.WriteKeyValue(property.Name, value);
                    }
                }
            }
        }

        /// <summary>
        /// Awaits every write and the handler in sequence, with ConfigureAwait(false) so that
        /// continuations do not resume on the caller's context. Any change here must be mirrored in
        /// WriteStart.
        /// </summary>
        public async Task WriteStartAsync(RestEntry entry, RestEntrySelector selector, RestPropertyAccessFlags flags = RestPropertyAccessFlags.Read, Func<RestMappedEntry, RestProperty, RestEntrySelector, Task> navigationPropertyHandler = null, RestMarkdownOutput markdownOutput = RestMarkdownOutput.Markdown)
        {
            if(writer.Depth == 0)
            {
                type = RestEntryWriterType.Resource;
            }

            await writer.WriteStartObjectAsync().ConfigureAwait(false);

            foreach(var annotation in entry.Annotations)
            {
#pragma warning disable CA1305
#pragma warning disable CA1308
                await writer.WriteKeyValueAsync("rp:" + annotation.Name, annotation.Value).ConfigureAwait(false);
#pragma warning restore CA1308
#pragma warning restore CA1305
            }

            foreach(var property in entry.GetProperties(flags))
            {
                selector.TryGetChildSelector(property, out var propertySelector);

                if(property.IsNavigation)
                {
                    if(navigationPropertyHandler != null)
                    {
                        await navigationPropertyHandler(entry as RestMappedEntry, property, propertySelector).ConfigureAwait(false);
                    }
                }
                else if(propertySelector != null)
                {
                    foreach(var annotation in property.Annotations)
                    {
#pragma warning disable CA1305
#pragma warning disable CA1308
                        await writer.WriteKeyValueAsync(property.Name + "-rp:" + annotation.Name, annotation.Value).ConfigureAwait(false);
#pragma warning restore CA1308
#pragma warning restore CA1305
                    }

                    var value = property.Value;

                    if(value is IEnumerable<RestEntry>)
                    {
                        await writer.WriteKeyAsync(property.Name).ConfigureAwait(false);

                        await writer.WriteStartArrayAsync().ConfigureAwait(false);

                        foreach(var rse in value as IEnumerable<RestEntry>)
                        {
                            await this.WriteStartAsync(rse, propertySelector, flags, navigationPropertyHandler, markdownOutput).ConfigureAwait(false);
                            await this.WriteEndAsync().ConfigureAwait(false);
                        }

                        await writer.WriteEndAsync().ConfigureAwait(false);
                        await writer.WriteEndAsync().ConfigureAwait(false);
                    }
                    else if(value is RestEntry)
                    {
                        var e = value as RestEntry;

                        await writer.WriteKeyAsync(property.Name).ConfigureAwait(false);

                        if(e.Resource is IRestEntity entity)
                        {
                            e.Set(e.Type.TypeAnnotation);
                            e.Set(entity.GetAnnotations(RestRequestContext.Current));
                        }

                        await this.WriteStartAsync(value as RestEntry, propertySelector, flags, navigationPropertyHandler, markdownOutput).ConfigureAwait(false);
                        await this.WriteEndAsync().ConfigureAwait(false);

                        await writer.WriteEndAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        if(property.IsCollection)
                        {
                            try
                            {
                                /* NB: Parse error shouldn't effect base value instantiation. */
                                value = ContentFormatter.Format(value, markdownOutput);
                            }
                            catch
                            {
                                value = value?.ToString();
                            }
                        }

                        await writer.WriteKeyValueAsync(property.Name, value).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the object opened by WriteStart. Recursion calls this method through this, so an
        /// override also applies to every nested entry.
        /// </summary>
        public virtual void WriteEnd()
        {
            this.writer.WriteEnd();
        }

        public virtual Task WriteEndAsync()
        {
            return this.writer.WriteEndAsync();
        }

        /// <summary>
        /// None is the field's value until a top-level write sets Resource.
        /// </summary>
        protected enum RestEntryWriterType
        {
            None,
            ResourceSet,
            Resource
        }
    }
}

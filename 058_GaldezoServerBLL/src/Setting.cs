/*
 * Exposes one stored setting, keyed by its string ID under a parent object, as a REST entity. The
 * Value property reads the stored string and converts it to the type recorded in the setting's
 * definition, and its setter turns an incoming value back into that string form. Authorization
 * combines read-only, force and inheritance flags with the definition's visibility and licensing
 * rules before deferring to the base entity. Commits and deletes write through to, or remove from,
 * the setting store for the parent.
 */
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Json.Rpc;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace Galdezo.Server.BLL
{
    public class Setting : Entity<string, Galdezo.Server.DAL.Setting>
    {
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        [RestProperty]
        public object Value
        {
            get
            {
                // The definition decides the target type, the JSON contract and the fallback
                // default, so each read starts by fetching it.
                var s = Settings.GetDefinition(ID);
                try
                {
                    // A null stored string gives false or 0 here rather than the default, because
                    // Convert treats a null string that way.
                    if (s.Type == typeof(bool))
                        return Convert.ToBoolean(data.Value);
                    if (s.Type == typeof(int))
                        return Convert.ToInt32(data.Value);
                    // Arrays are tested before the string and class branches below, since every
                    // array type is also a class and would otherwise go to the plain JSON branch.
                    if (s.Type.IsArray)
                    {
                        var elementType = s.Type.GetElementType();
                        // Arrays of objects other than strings are stored as JSON, while arrays of
                        // strings, enums or primitives are stored as delimited text.
                        if (elementType.IsClass && elementType != typeof(string))
                            return JsonSerializer.FromString(s.Type, data.Value, s.Contract);
                        // Both comma and semicolon separate items and empty items are dropped, so
                        // "1,,2;3" becomes three items; a null stored value throws here and falls
                        // back to the default.
                        var a = data.Value.Split(new[] { "," , ";" }, StringSplitOptions.RemoveEmptyEntries);
                        if (elementType == typeof(string))
                            return a;
                        // The array is created with one slot per item and filled through IList;
                        // for an int[] setting "1,2;3" yields {1, 2, 3}, and enum names match
                        // case-insensitively.
                        IList list = (IList)Activator.CreateInstance(s.Type, a.Length);
                        for (var j = 0; j < a.Length; j++)
                        {
                            if (elementType.IsEnum)
                                list[j] = Enum.Parse(elementType, a[j], true);
                            else
                                list[j] = Convert.ChangeType(a[j], elementType);
                        }
                        return list;
                    }

                    if (s.Type == typeof(string))
                        return data.Value;
                    if (s.Type == typeof(Guid))
                        return Guid.Parse(data.Value);
                    // Content is tested before the general Entity and class branches so it is
                    // resolved through Contents; the stored text is the entity's Guid.
                    if (s.Type == typeof(Content))
                        return data.Value != null ? Database.Model.ToEntry(Contents.GetById(EnvironmentContext.Current, Guid.Parse(data.Value))) : null;
                    if (typeof(Entity<Guid>).IsAssignableFrom(s.Type))
                        return data.Value != null ? Database.Model.ToEntry(Entities.GetEntity(EnvironmentContext.Current, Entities.GetEntityType(s.Type), Guid.Parse(data.Value))) : null;
                    if (s.Type.IsClass)
                        return JsonSerializer.FromString(s.Type, data.Value, s.Contract);
                    if (s.Type.IsEnum)
                        return Enum.Parse(s.Type, data.Value, true);
                    return data.Value;
                }
                catch
                {
                    // Any failure in parsing or lookup yields the definition's default instead of
                    // an exception, so a malformed stored value reads as if unset.
                    return s.Default;
                }
            }
            set
            {
                // Each branch normalises the input to the string form the getter parses back, in
                // the same type order.
                var s = Settings.GetDefinition(ID);
                if (s.Type == typeof(bool))
                    data.Value = Convert.ToBoolean(value.ToString()).ToString();
                else if (s.Type == typeof(int))
                    data.Value = Convert.ToInt32(value.ToString()).ToString();
                else if (s.Type == typeof(string))
                    data.Value = value?.ToString();
                else if (s.Type.IsArray && value is ICollection<RestEntry> rList)
                {
                    // Each REST entry becomes a dictionary, the list is deserialized to the typed
                    // array through the contract and then serialized again, so only fields the
                    // contract knows are stored.
                    var a = new List<object>(rList.Count);
                    foreach (var entry in rList)
                        a.Add((Dictionary<string, object>)entry.ToObject());
                    var ins = JsonSerializer.FromJSON(s.Type, a, s.Contract);
                    data.Value = JsonSerializer.ToString(s.Type, ins, s.Contract);
                }
                else if (s.Type.IsArray)
                    data.Value = value is IEnumerable<object> inlist ? string.Join(",", inlist) : null;
                else if (s.Type == typeof(Guid))
                    data.Value = Guid.Parse(value.ToString()).ToString();
                else if (s.Type == typeof(Content))
                {
                    // Content that is not an image is rejected before anything is stored.
                    if ((value as Content)?.Image == false)
                        throw new RestBadRequestException("ID of the content provided is not a valid image.");
                    data.Value = value != null ? (value as Content).ID.ToString() : null;
                }
                else if (s.Type.IsClass && typeof(Entity<Guid>).IsAssignableFrom(s.Type) && (value == null || s.Type.IsAssignableFrom(value.GetType())))
                    data.Value = (value as Entity<Guid>)?.ID.ToString();
                else if (s.Type.IsClass && value is RestCustomEntry entry)
                {
                    var ins = JsonSerializer.FromJSON(s.Type, (Dictionary<string, object>)entry.ToObject(), s.Contract);
                    data.Value = JsonSerializer.ToString(s.Type, ins, s.Contract);
                }
                else if (s.Type.IsClass && value is Dictionary<string, object> jobj)
                {
                    var ins = JsonSerializer.FromJSON(s.Type, jobj, s.Contract);
                    data.Value = JsonSerializer.ToString(s.Type, ins, s.Contract);
                }
                else if (s.Type.IsEnum)
                    data.Value = Enum.Parse(s.Type, value.ToString(), true).ToString();
                else
                    data.Value = value?.ToString();
                // Writing a value marks the setting as set at this parent, which also lifts the
                // Write denial applied to inherited settings.
                data.Inherited = false;
            }
        }

        [RestProperty]
        public bool Force
        {
            get
            {
                return data.Force;
            }
            set
            {
                data.Force = value;
                // Changing Force also makes the setting local to this parent.
                data.Inherited = false;
            }
        }

        [RestProperty]
        public bool Inherited
        {
            get
            {
                return data.Inherited;
            }
        }

        /// <summary>
        /// The parent is fetched through the Elevated form of the current context, or a null
        /// context when none exists.
        /// </summary>
        public override IEntity Parent => Entities.Get(EnvironmentContext.Current?.Elevated, data.Parent);
        internal Guid ParentID => data.Parent;

        public object Default => Settings.GetDefinition(ID).Default;

        internal Setting(Galdezo.Server.DAL.Setting ina) : base(ina)
        {

        }

        /// <summary>
        /// Only the "Read" and "Write" actions get the extra checks below; any other action name
        /// goes straight to the base check.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            if (action.Equals("Read"))
            {
                // A forced value that came from higher up is hidden from reading, while a locally
                // forced one stays readable.
                if (data.ReadOnly || (data.Force && data.Inherited))
                    return false;
                var r = Settings.GetDefinition(ID);
                // Settings visible only at system level need a system access token.
                if (r.Visibility == SettingAccess.System && !(environment.Token is AccessTokenSystem))
                    return false;
                if (!r.IsLicensed(environment))
                    return false;
            }
            else if (action.Equals("Write"))
            {
                // An inherited value cannot be written through this entry until it is set locally.
                if (data.ReadOnly || data.Inherited)
                    return false;
                var r = Settings.GetDefinition(ID);
                if (r.Visibility == SettingAccess.System && !(environment.Token is AccessTokenSystem))
                    return false;
                if (!r.IsLicensed(environment))
                    return false;
            }
            return base.IsAuthorized(environment, action);
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            // Deleting an inherited setting does nothing, since no value is stored at this parent
            // to remove.
            if (data.Inherited)
                return;
            if (!Authorized(context, "Clear"))
                throw new RestAccessDeniedException();
            if (data.ReadOnly)
                throw new InvalidOperationException();
            // Unsetting removes this parent's stored value for the ID.
            Galdezo.Server.DAL.Settings.Unset(data.Parent, ID);
        }

        protected internal override int CompareTo(Galdezo.Server.DAL.Setting data)
        {
            // Entries under different parents never compare as equal, even with the same setting
            // ID; the base comparison runs only for the same parent.
            if (data.Parent != this.data.Parent)
                return 1;
            return base.CompareTo(data);
        }

        protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
        {
            if (!Authorized(context, "Edit"))
                throw new RestAccessDeniedException();
            // A read-only object state is refused after the Edit check and before the value is
            // saved.
            if (state == DataObjectState.ReadOnly)
                throw new InvalidOperationException();
            Galdezo.Server.DAL.Settings.Set(data);
        }
    }
}

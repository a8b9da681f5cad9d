/*
 * A per-zone set of mail templates. Lookups go through the DAL and then a shared entity cache, and
 * only templates whose parent id is in the zone list given at creation are kept. The system zone's
 * set allows only "Read", and Add forces new templates into the set's own zone. GetReadyTemplate
 * follows the Base chain of template types and picks, for each type, between a zone copy and a
 * system copy. It then chooses a language with an en-US fallback and collects the subject once,
 * plus one text and one HTML templater per level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.Server.DAL;
using Galdezo.Template;

#pragma warning disable 1591 // warning CS1591: Missing XML comment for publicly visible type or member

namespace Galdezo.Server.BLL
{
    public class MailTemplates : EntitySet<Guid, MailTemplate>
    {
        /// <summary>
        /// The singleton key is only the first id, while the whole array goes to the constructor.
        /// An empty array throws on zoneId[0].
        /// </summary>
        internal static MailTemplates Instance(params Guid[] zoneId)
        {
            return Galdezo.Common.Singleton<Guid, MailTemplates>.Instance(zoneId[0], id => new MailTemplates(zoneId));
        }

        private readonly Guid _zoneId;
        /// <summary>
        /// These are all zone ids whose templates Get and List will show; only the first decides
        /// the parent, authorization and where Add puts templates.
        /// </summary>
        private readonly HashSet<Guid> _zoneIdCompareList;

        protected override IEntity Parent
        {
            get
            {
                // The system zone is its own parent entity; any other zone is fetched with the
                // elevated context so the lookup does not depend on the caller's rights.
                if (_zoneId.Equals(Database.System.ID)) return Database.System;

                return Entities.GetEntity(EnvironmentContext.Current?.Elevated, EntityType.Zone, _zoneId, CacheBehavior.Valid, CacheAccess.Read);
            }
        }

        private MailTemplates(params Guid[] zoneId)
        {
            _zoneId = zoneId[0];
            _zoneIdCompareList = new HashSet<Guid>(zoneId);
        }

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            switch (_zoneId)
            {
                // For the system zone's set, every action except "Read" is refused before the base
                // check runs; other zones go straight to the base check.
                case Guid zoneId when zoneId.Equals(Database.System.ID):
                    if (!action.Equals("Read")) return false;
                    break;
            }

            return base.IsAuthorized(environment, action);
        }

        protected internal override AuthorizationType Authorization => AuthorizationType.Self;

        private static readonly EntityCache<Guid, Galdezo.Server.DAL.MailTemplate, MailTemplate> _cache = new EntityCache<Guid, Galdezo.Server.DAL.MailTemplate, MailTemplate>(60 * 60 * 4, 64);

        public override void Add(EnvironmentContext context, MailTemplate entity)
        {
            // A template must arrive without a parent so the caller cannot place it in another
            // zone; the parent is then set to this set's zone before the commit.
            if (entity.ParentID != Guid.Empty) throw new ArgumentException($"{nameof(entity.ParentID)} property expected to be an empty", "value");
            entity.ParentID = _zoneId;

            entity.Commit(context);
        }

        internal static MailTemplate GetInternal(EnvironmentContext c, Guid id, CacheBehavior b, CacheAccess a)
        {
            // Unlike Get, this skips the zone-list filter, so a template of any zone is returned
            // if the caller may see its "Detail".
            if (!(_cache.Get(Galdezo.Server.DAL.MailTemplates.Get(id, b, a)) is MailTemplate i)) return null;
            if (!i.Authorized(c, "Detail")) throw new RestAccessDeniedException();

            return i;
        }

        public override MailTemplate Get(EnvironmentContext context, Guid id, CacheBehavior behavior, CacheAccess access)
        {
            if (!(_cache.Get(Galdezo.Server.DAL.MailTemplates.Get(id, behavior, access)) is MailTemplate entity)) return null;
            // A template outside the zone list is treated like a missing id (null) and is never
            // checked for access.
            if (!_zoneIdCompareList.Contains(entity.ParentID)) return null;
            if (!entity.Authorized(context, "Detail")) throw new RestAccessDeniedException();

            return entity;
        }

        public override IEnumerable<MailTemplate> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
        {
            // The DAL is asked for the templates of every zone in the list, and only those passing
            // the "Detail" check are yielded.
            foreach (var e in Authorized(context, "Detail", _cache.List(Galdezo.Server.DAL.MailTemplates.List(_zoneIdCompareList, behavior, access))))
            {
                yield return e;
            }
        }

        internal MailTemplateGenerator GetReadyTemplate(EnvironmentContext environment, string type, string languageId, CacheBehavior behavior = CacheBehavior.Default)
        {
            // The list is read once into memory so that each level of the Base chain can scan it
            // again.
            var mt = new List<MailTemplate>(List(environment, behavior, CacheAccess.Read));

            if (mt.Count == 0)
            {
                return null;
            }

            string baseType = type;

            // Walk trough the base template
            Templater subject = null;
            List<Templater> contentText = new List<Templater>(1);
            List<Templater> contentHTML = new List<Templater>(1);

            // Each pass resolves one type, and the walk ends when the chosen template has no Base.
            while (baseType != null)
            {
                MailTemplate selectedTemplate = null;

                foreach (var mailTemplate in mt)
                {
                    if (string.Equals(baseType, mailTemplate.Type, StringComparison.OrdinalIgnoreCase))
                    { 
                        if (selectedTemplate == null)
                        {
                            selectedTemplate = mailTemplate;
                        }
                        else
                        {
                            // At the second match for a type, one template is taken as the system
                            // copy and the other as the zone copy. The zone copy wins only if it
                            // has the requested language. For example, a zone "welcome" without
                            // "de-DE" loses to the system "welcome". The break means any further
                            // matches are ignored.
                            MailTemplate systemMailTemplate = mailTemplate.ParentID.Equals(Database.System.ID) ? mailTemplate : selectedTemplate; 
                            MailTemplate notSystemMailTemplate = mailTemplate.ParentID.Equals(Database.System.ID) ? selectedTemplate : mailTemplate;
                            selectedTemplate = notSystemMailTemplate.Languages.Get(environment, languageId, behavior, CacheAccess.Read) != null ? notSystemMailTemplate : systemMailTemplate;
                            break;
                        }
                    } 
                }

                if (selectedTemplate == null)
                {
                    return null;
                }

                // Check languages
                var te = selectedTemplate.Languages.Get(environment, languageId, behavior, CacheAccess.Read) ?? selectedTemplate.Languages.Get(environment, "en-US", behavior, CacheAccess.Read);

                if (te == null)
                {
                    return null;
                }

                // The subject comes only from the first, most specific level. The text and HTML
                // parts are collected from every level, from the requested type down to its
                // deepest base.
                if (subject == null)
                {
                    subject = te.GetTemplater(MailTemplateGenerateType.Subject);
                }
                contentText.Add(te.GetTemplater(MailTemplateGenerateType.ContentText));
                contentHTML.Add(te.GetTemplater(MailTemplateGenerateType.ContentHTML));

                baseType = selectedTemplate.Base;
            }

            return new MailTemplateGenerator(subject, contentHTML, contentText);
        }
    }
}

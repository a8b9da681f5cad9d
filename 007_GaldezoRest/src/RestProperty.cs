/*
 * Base for a named, typed property value that also carries annotations keyed by name. Every
 * instance starts out sharing one static empty dictionary, and a private dictionary is created
 * only on the first Set, so properties without annotations allocate nothing extra.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Rest
{
    public abstract class RestProperty
    {
        #region - Members -

        static readonly Dictionary<string, IRestAnnotation> _empty = new Dictionary<string, IRestAnnotation>();

        Dictionary<string, IRestAnnotation> _annotations = _empty;

        #endregion

        #region - Construction -

        protected RestProperty() { }

        #endregion

        #region - IResourceProperty Members -

        public abstract Model.RestType Type { get; }
        public abstract string Name { get; }
        public abstract object Value { get; set; }

        #endregion

        #region - Public Members -

        public IEnumerable<IRestAnnotation> Annotations => _annotations.Values;

        #endregion

        #region - Internal Members -

        internal virtual bool IsNavigation => false;
        internal virtual bool IsCollection => false;
        #endregion

        #region - Public Methods -

        public void Set(IRestAnnotation annotation)
        {
            // The shared empty map must never be written to, so an instance gets its own
            // dictionary before the first insert.
            if (_annotations == _empty) _annotations = new Dictionary<string, IRestAnnotation>(1);
            // A later annotation with the same Name replaces the earlier one.
            _annotations[annotation.Name] = annotation;
        }

        public bool TryGetAnnotation(string name, out IRestAnnotation annotation)
        {
            return _annotations.TryGetValue(name, out annotation);
        }

        #endregion
    }
}

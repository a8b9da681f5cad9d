/*
 * Stores a many-to-many relation between TKeyA and TKeyB as two multi indexes, one mapping A to B
 * and one mapping B to A. Add and Remove write both directions, so a pair can be found from either
 * side. An instance built from another instance reuses that instance's index objects, while Create
 * and Clone make empty or copied indexes.
 */
using System.Collections.Generic;

namespace Galdezo.DAL
{
    public class CacheDataMtM<TKeyA, TKeyB>
    {
        protected readonly CacheIndexMulti<TKeyA, TKeyB> ForwardIndex;
        protected readonly CacheIndexMulti<TKeyB, TKeyA> ReverseIndex;

        /// <summary>
        /// Only the forward index is checked; it holds the same pairs as the reverse index as long
        /// as every change goes through Add and Remove.
        /// </summary>
        public bool IsEmpty => ForwardIndex.Count == 0;

        /// <summary>
        /// Builds fresh indexes with capacity 1024 and default comparers, because Create(null)
        /// takes the fallback branches.
        /// </summary>
        protected CacheDataMtM()
            : this(Create(null))
        {
        }

        /// <summary>
        /// Shares the given instance's index objects rather than copying them, so writes through
        /// either instance affect both.
        /// </summary>
        protected CacheDataMtM(CacheDataMtM<TKeyA, TKeyB> indexes)
            : this(indexes.ForwardIndex, indexes.ReverseIndex)
        {
        }

        private CacheDataMtM(CacheIndexMulti<TKeyA, TKeyB> forwardIndex, CacheIndexMulti<TKeyB, TKeyA> reverseIndex)
        {
            this.ForwardIndex = forwardIndex;
            this.ReverseIndex = reverseIndex;
        }

        public virtual void Add(TKeyA a, TKeyB b)
        {
            this.ForwardIndex.Update(a, b);
            this.ReverseIndex.Update(b, a);
        }

        protected static CacheDataMtM<TKeyA, TKeyB> Create(CacheDataMtM<TKeyA, TKeyB> hint)
        {
            // The fallback indexes get no key selector; pairs are written with explicit keys
            // through Update(a, b).
            return new CacheDataMtM<TKeyA, TKeyB>(hint?.ForwardIndex.Create() as CacheIndexMulti<TKeyA, TKeyB> ?? new CacheIndexMulti<TKeyA, TKeyB>(null, 1024, EqualityComparer<TKeyA>.Default, EqualityComparer<TKeyB>.Default), hint?.ReverseIndex.Create() as CacheIndexMulti<TKeyB, TKeyA> ?? new CacheIndexMulti<TKeyB, TKeyA>(null, 1024, EqualityComparer<TKeyB>.Default, EqualityComparer<TKeyA>.Default));
        }

        protected CacheDataMtM<TKeyA, TKeyB> Create()
        {
            return new CacheDataMtM<TKeyA, TKeyB>(ForwardIndex.Create() as CacheIndexMulti<TKeyA, TKeyB>, ReverseIndex.Create() as CacheIndexMulti<TKeyB, TKeyA>);
        }

        protected CacheDataMtM<TKeyA, TKeyB> Clone()
        {
            return new CacheDataMtM<TKeyA, TKeyB>(ForwardIndex.Clone() as CacheIndexMulti<TKeyA, TKeyB>, ReverseIndex.Clone() as CacheIndexMulti<TKeyB, TKeyA>);
        }

        public virtual void Remove(TKeyA a, TKeyB b)
        {
            this.ForwardIndex.Remove(a, b);
            this.ReverseIndex.Remove(b, a);
        }
    }
}

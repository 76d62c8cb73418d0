/*
 * Keeps lookup caches for four kinds of management pack elements: classes, relationships, type
 * projections and enumerations. Each is an MPCacheGeneric<T> that maps a Guid or a name to the
 * element fetched through the EntityTypes of an EnterpriseManagementGroup. Each generic cache
 * holds two independent dictionaries, one keyed by id and one by name, guarded by one lock per
 * cache. Lookups on one cache therefore run one at a time, while different caches don't block each
 * other. Id lookups drop a cached element whose group looks stale and retry once after a
 * ContainerException. Name lookups keep whatever the first criteria query returned until Clear,
 * which empties both dictionaries of all four caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Helpers.SDK
{

    /// <summary>
    /// Class MPCache.
    /// </summary>
    public class MPCache
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MPCache"/> class.
        /// </summary>
        /// <param name="mg">The mg.</param>
        public MPCache(EnterpriseManagementGroup mg)
        {

            // All four caches share the same group. A null mg makes the first MPCacheGeneric
            // constructor throw ArgumentNullException, so an MPCache cannot be built without a
            // group.
            ClassCache = new MPCacheGeneric<ManagementPackClass>(mg);
            RelationshipCache = new MPCacheGeneric<ManagementPackRelationship>(mg);
            TypeProjectionCache = new MPCacheGeneric<ManagementPackTypeProjection>(mg);
            EnumerationCache = new MPCacheGeneric<ManagementPackEnumeration>(mg);

        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Each call empties both dictionaries of one cache under that cache's own lock. The
            // four caches are cleared one after another, not as one step, so a lookup on another
            // thread can find one cache emptied and the next not yet.
            ClassCache?.Clear();
            RelationshipCache?.Clear();
            TypeProjectionCache?.Clear();
            EnumerationCache?.Clear();
        }

        /// <summary>
        /// Gets the class cache.
        /// </summary>
        /// <value>The class cache.</value>
        public MPCacheGeneric<ManagementPackClass> ClassCache { get; }

        /// <summary>
        /// Gets the relationship cache.
        /// </summary>
        /// <value>The relationship cache.</value>
        public MPCacheGeneric<ManagementPackRelationship> RelationshipCache { get; }

        /// <summary>
        /// Gets the type projection cache.
        /// </summary>
        /// <value>The type projection cache.</value>
        public MPCacheGeneric<ManagementPackTypeProjection> TypeProjectionCache { get; }

        /// <summary>
        /// Gets the enumeration cache.
        /// </summary>
        /// <value>The enumeration cache.</value>
        public MPCacheGeneric<ManagementPackEnumeration> EnumerationCache { get; }

        /// <summary>
        /// Class MPCacheGeneric.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public class MPCacheGeneric<T> where T : class
        {

            /// <summary>
            /// The internal cache dic
            /// </summary>
            private readonly Dictionary<Guid, T> _internalCacheDic = new Dictionary<Guid, T>();

            /// <summary>
            /// The internal cache names dic
            /// </summary>
            private readonly Dictionary<string, T> _internalCacheNamesDic = new Dictionary<string, T>();

            /// <summary>
            /// The MG
            /// </summary>
            private EnterpriseManagementGroup _mg;

            /// <summary>
            /// The lock object
            /// </summary>
            private readonly object _lockObject = new object();

            /// <summary>
            /// Initializes a new instance of the <see cref="MPCacheGeneric{T}"/> class.
            /// </summary>
            /// <param name="mg">The mg.</param>
            /// <exception cref="ArgumentNullException">mg</exception>
            public MPCacheGeneric(EnterpriseManagementGroup mg)
            {
                // The stored group is the default for the single-argument indexers and the
                // reference that the id indexer compares cached elements against.
                _mg = mg ?? throw new ArgumentNullException(nameof(mg));
            }

            /// <summary>
            /// Gets the <see cref="T"/> with the specified id.
            /// </summary>
            /// <value>The <see cref="T"/>.</value>
            /// <param name="id">The id.</param>
            /// <returns>T.</returns>
            public T this[Guid id]
            {
                get
                {
                    using (Tracer trace = new Tracer())
                    {
                        try
                        {
                            // Delegates to the two-argument indexer with the stored group, which
                            // does the caching, the staleness check and the reconnect.
                            return this[id, _mg];
                        }
                        catch (ContainerException ex)
                        {
                            // On a ContainerException the failure is traced, the id dictionary is
                            // emptied and the lookup is tried exactly once more. Exceptions of any
                            // other type pass straight to the caller.
                            trace.WriteExceptionTrace(ex, "Unable to get from the cache");

                            try
                            {
                                // This clears only the id dictionary, under the same lock the
                                // indexers use. The name dictionary keeps its entries.
                                lock (_lockObject)
                                {
                                    _internalCacheDic.Clear();
                                }
                            }
                            catch (Exception combined)
                            {
                                trace.WriteExceptionTrace(combined, "Unable to clear MG for user");
                            }

                            try
                            {
                                // The retry fetches from the group because the id dictionary is
                                // now empty. If it fails again, the exception is traced and
                                // rethrown.
                                return this[id, _mg];
                            }
                            catch (Exception combined)
                            {
                                trace.WriteExceptionTrace(combined, "Unable to get item after clear for user");
                                throw;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Removes the specified id.
            /// </summary>
            /// <param name="id">The id.</param>
            public void Remove(Guid id)
            {
                // Removes only the id-keyed entry. A name-keyed entry for the same element stays
                // cached until Clear.
                lock (_lockObject)
                {
                    if (_internalCacheDic.ContainsKey(id))
                    {
                        _internalCacheDic.Remove(id);
                    }
                }
            }

            /// <summary>
            /// Clears this instance.
            /// </summary>
            public void Clear()
            {
                // Both dictionaries are cleared inside one lock, so no lookup sees one emptied and
                // the other still full.
                lock (_lockObject)
                {
                    _internalCacheDic.Clear();
                    _internalCacheNamesDic.Clear();
                }
            }

            /// <summary>
            /// Gets the <see cref="T"/> with the specified id.
            /// </summary>
            /// <value>The <see cref="T"/>.</value>
            /// <param name="id">The id.</param>
            /// <param name="mg">The mg.</param>
            /// <returns>T.</returns>
            public T this[Guid id, EnterpriseManagementGroup mg]
            {
                get
                {
                    using (Tracer trace = new Tracer())
                    {
                        // The whole lookup runs under the cache lock, including any server call
                        // and reconnect. A slow fetch therefore blocks every other id or name
                        // lookup on this cache.
                        lock (_lockObject)
                        {
                            // Start check id 
                            if (_internalCacheDic.ContainsKey(id))
                            {
                                // A cached element is dropped when its own group reports a
                                // different OriginalCountryCode than the stored _mg (not the mg
                                // argument) or is no longer connected, so it is fetched again
                                // below. A cached value that is not a ManagementPackElement gives
                                // null here and skips this check.
                                var obj = _internalCacheDic[id] as ManagementPackElement;
                                if (obj != null
                                    && (obj.ManagementGroup.OriginalCountryCode != _mg.OriginalCountryCode || !obj.ManagementGroup.IsConnected))
                                {
                                    _internalCacheDic.Remove(id);
                                }
                            }

                            // wenn es nicht verbunden ist, Verbindung wiederherstellen
                            if (!mg.IsConnected)
                            {
                                // Reconnects the group passed in, not the stored one, before any
                                // fetch. An exception from Reconnect leaves the lock and reaches
                                // the caller.
                                mg.Reconnect();
                            }

                            // Branches on T because the generic parameter carries no fetch method.
                            // Each branch adds the fetched element under the id only when it is
                            // missing, then returns the dictionary value. For example, the first
                            // ClassCache[id] calls GetClass(id) once, and later calls with the
                            // same id return the stored instance without a server call.
                            if (typeof(T) == typeof(ManagementPackClass))
                            {
                                if (!_internalCacheDic.ContainsKey(id))
                                    _internalCacheDic.Add(id, mg.EntityTypes.GetClass(id) as T);
                                return _internalCacheDic[id];
                            }

                            if (typeof(T) == typeof(ManagementPackRelationship))
                            {
                                if (!_internalCacheDic.ContainsKey(id))
                                    _internalCacheDic.Add(id, mg.EntityTypes.GetRelationshipClass(id) as T);
                                return _internalCacheDic[id];
                            }

                            if (typeof(T) == typeof(ManagementPackTypeProjection))
                            {
                                if (!_internalCacheDic.ContainsKey(id))
                                    _internalCacheDic.Add(id, mg.EntityTypes.GetTypeProjection(id) as T);
                                return _internalCacheDic[id];
                            }

                            if (typeof(T) == typeof(ManagementPackEnumeration))
                            {
                                if (!_internalCacheDic.ContainsKey(id))
                                {
                                    _internalCacheDic.Add(id, mg.EntityTypes.GetEnumeration(id) as T);
                                }

                                return _internalCacheDic[id];
                            }

                            // Any T other than the four handled types returns null and caches
                            // nothing.
                            return null;
                        }
                    }
                }
            }

            /// <summary>
            /// Gets the <see cref="T"/> with the specified name.
            /// </summary>
            /// <value>The <see cref="T"/>.</value>
            /// <param name="name">The name.</param>
            /// <returns>T.</returns>
            public T this[string name] => this[name, _mg];

            /// <summary>
            /// Gets the <see cref="T"/> with the specified name.
            /// </summary>
            /// <value>The <see cref="T"/>.</value>
            /// <param name="name">The name.</param>
            /// <param name="mg">The mg.</param>
            /// <returns>T.</returns>
            public T this[string name, EnterpriseManagementGroup mg]
            {
                get
                {
                    // Name lookups never check connection or staleness. An entry stays until
                    // Clear, even if the group it came from disconnects.
                    lock (_lockObject)
                    {
                        if (typeof(T) == typeof(ManagementPackClass))
                        {
                            if (!_internalCacheNamesDic.ContainsKey(name))
                            {
                                // The name is placed in a quoted criteria string after
                                // EscapeCriteriaValue. Only the first match is kept if several
                                // elements are returned.
                                var mpClasses = mg.EntityTypes.GetClasses(new ManagementPackClassCriteria($"Name = '{EscapeCriteriaValue(name)}'"));

                                var mp = mpClasses.FirstOrDefault();
                                if (mp == null)
                                {
                                    // Nothing is cached for a name that matches no element.
                                    throw new ObjectNotFoundException(typeof(ManagementPackClass), name);
                                }
                                // Keys use the dictionary's default ordinal, case-sensitive
                                // comparison, so names that differ only in case get separate
                                // entries and separate queries.
                                _internalCacheNamesDic.Add(name, mp as T);
                            }
                            return _internalCacheNamesDic[name];
                        }

                        if (typeof(T) == typeof(ManagementPackRelationship))
                        {
                            if (!_internalCacheNamesDic.ContainsKey(name))
                            {
                                var mpCRelationships = mg.EntityTypes.GetRelationshipClasses(new ManagementPackRelationshipCriteria($"Name = '{EscapeCriteriaValue(name)}'"));

                                var mp = mpCRelationships.FirstOrDefault();
                                if (mp == null)
                                {
                                    throw new ObjectNotFoundException(typeof(ManagementPackRelationship), name);
                                }
                                _internalCacheNamesDic.Add(name, mp as T);
                            }
                            return _internalCacheNamesDic[name];
                        }

                        if (typeof(T) == typeof(ManagementPackTypeProjection))
                        {
                            if (!_internalCacheNamesDic.ContainsKey(name))
                            {
                                var mpTypeProjections = mg.EntityTypes.GetTypeProjections(new ManagementPackTypeProjectionCriteria($"Name = '{EscapeCriteriaValue(name)}'"));

                                var mp = mpTypeProjections.FirstOrDefault();
                                if (mp == null)
                                {
                                    throw new ObjectNotFoundException(typeof(ManagementPackTypeProjection), name);
                                }
                                _internalCacheNamesDic.Add(name, mp as T);
                            }
                            return _internalCacheNamesDic[name];
                        }

                        if (typeof(T) == typeof(ManagementPackEnumeration))
                        {
                            if (!_internalCacheNamesDic.ContainsKey(name))
                            {
                                var mpEnumerations = mg.EntityTypes.GetEnumerations(new ManagementPackEnumerationCriteria($"Name = '{EscapeCriteriaValue(name)}'"));

                                var mp = mpEnumerations.FirstOrDefault();
                                if (mp == null)
                                {
                                    throw new ObjectNotFoundException(typeof(ManagementPackEnumeration), name);
                                }
                                _internalCacheNamesDic.Add(name, mp as T);
                            }
                            return _internalCacheNamesDic[name];
                        }

                        // As with the id indexer, an unhandled T returns null.
                        return null;
                    }
                }
            }

            /// <summary>
            /// Escapes single quotes in a criteria value.
            /// </summary>
            /// <param name="value">The value.</param>
            /// <returns>System.String.</returns>
            private static string EscapeCriteriaValue(string value)
            {
                // Doubles each single quote so the value stays one quoted literal; for example,
                // it's becomes it''s. A null value stays null.
                return value?.Replace("'", "''");
            }
        }
    }

}

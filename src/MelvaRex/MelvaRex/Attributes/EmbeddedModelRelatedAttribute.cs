/*
 * Attribute holding one collection name; it applies to any target, at most once, is inherited, and
 * the virtual getter can be overridden.
 */
using System;

namespace MelvaRex.Attributes
{
    [AttributeUsage(
    AttributeTargets.All,
    Inherited = true,
    AllowMultiple = false)]
    public class CollectionRelatedAttribute: Attribute
    {
        private readonly string _collectionName;

        public CollectionRelatedAttribute(string collectionName)
        {
            _collectionName = collectionName;
        }

        public virtual string CollectionName => _collectionName;

    }
}

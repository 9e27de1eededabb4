/*
 * Maps model types to MongoDB collections and loads documents referenced by id. Unless a name is
 * passed in, the collection name comes from the model type's name with every occurrence of
 * Constants.MongoModelSuffix removed, ignoring case, and the rest lowercased. The
 * data-access-layer Set overloads check their CurrentDatabase and then hand off to the
 * IMongoDatabase overload. The reference helpers build a MongoDBRef from an ObjectId and this
 * derived name. The fetch helpers query the Constants.MongoDefaultId field with an equality filter
 * for one id or an In filter for a set.
 */
using MelvaRex.Attributes;
using MelvaRex.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvaRex
{
    public static class MongoDbExtensions
    {
        public static IMongoCollection<T> Set<T>(this IMongoDatabase db, string? collectionName = null)
        {
            if (db is null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            // The null-coalescing operator applies to the whole Replace and ToLowerInvariant
            // chain, so an explicit collectionName is used exactly as given and is not lowercased.
            // Replace strips the suffix wherever it appears in the type name, not only at the end.
            return db.GetCollection<T>(
                collectionName ?? typeof(T).Name
                    .Replace(Constants.MongoModelSuffix, string.Empty, StringComparison.OrdinalIgnoreCase)
                    .ToLowerInvariant());
        }

        /// <summary>
        /// The null CurrentDatabase case throws an ArgumentNullException whose parameter name is
        /// "CurrentDatabase", not "db".
        /// </summary>
        public static IMongoCollection<T> Set<T>(this IMongoDBDataAccessLayer db, string? collectionName = null)
        {
            if (db is null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            if (db.CurrentDatabase is null)
            {
                throw new ArgumentNullException(nameof(db.CurrentDatabase));
            }

            return Set<T>(db.CurrentDatabase, collectionName);
        }

        /// <summary>
        /// Performs the same checks as the IMongoDBDataAccessLayer overload; both interfaces reach
        /// the collection through their CurrentDatabase.
        /// </summary>
        public static IMongoCollection<T> Set<T>(this IMongoDBDataAccessLayerV2 db, string? collectionName = null)
        {
            if (db is null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            if (db.CurrentDatabase is null)
            {
                throw new ArgumentNullException(nameof(db.CurrentDatabase));
            }

            return Set<T>(db.CurrentDatabase, collectionName);
        }

        /// <summary>
        /// Builds a throwaway TEntity through the new() constraint only to read its runtime type
        /// name. Returns the first document whose id equals dbRef, or the default value when
        /// nothing matches.
        /// </summary>
        public static TEntity SingleOrDefault<TEntity>(this ObjectId dbRef, IMongoDatabase database)
            where TEntity : BaseIdMongoModel, new()
        {
            if (database is null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            var collectionName = new TEntity().GetType().Name
                    .Replace(Constants.MongoModelSuffix, string.Empty, StringComparison.OrdinalIgnoreCase)
                    .ToLowerInvariant();
            var collection = database.GetCollection<TEntity>(collectionName);
            var filter = Builders<TEntity>.Filter.Eq(Constants.MongoDefaultId, dbRef);
            return collection.Find(filter).FirstOrDefault();
        }

        /// <summary>
        /// Adds nothing when referenceId is null, so callers can pass an optional id without
        /// checking it first. The new reference goes to the collection named after TEntity.
        /// </summary>
        public static void NewDBRef<TEntity>(this ICollection<MongoDBRef> dbRefs, ObjectId? referenceId)
              where TEntity : BaseIdMongoModel, new()
        {
            if (dbRefs is null)
            {
                throw new ArgumentNullException(nameof(dbRefs));
            }

            if (!referenceId.HasValue)
            {
                return;
            }
            var collectionName = new TEntity().GetType().Name
                .Replace(Constants.MongoModelSuffix, string.Empty, StringComparison.OrdinalIgnoreCase)
                .ToLowerInvariant();
            var dbRef = new MongoDBRef(collectionName, referenceId);
            dbRefs.Add(dbRef);
        }

        /// <summary>
        /// This overload takes a non-nullable id, so it always returns a reference.
        /// </summary>
        public static MongoDBRef NewDBRef<TEntity>(this ObjectId referenceId)
              where TEntity : BaseIdMongoModel, new()
        {
            var collectionName = new TEntity().GetType().Name
                .Replace(Constants.MongoModelSuffix, string.Empty, StringComparison.OrdinalIgnoreCase)
                .ToLowerInvariant();
            return new MongoDBRef(collectionName, referenceId);
        }

        /// <summary>
        /// Runs the find synchronously and returns the first result or the default value. The
        /// constraint limits this wrapper to model types.
        /// </summary>
        public static T FirstOrDefault<T>(this IFindFluent<T, T> query) where T : BaseIdMongoModel, new()
        {
            return IAsyncCursorSourceExtensions.FirstOrDefault(query);
        }

        /// <summary>
        /// Runs the find synchronously and collects every matching document into a list.
        /// </summary>
        public static List<T> ToList<T>(this IFindFluent<T, T> query) where T : BaseIdMongoModel, new()
        {
            return IAsyncCursorSourceExtensions.ToList(query);
        }

        /// <summary>
        /// A null reference gives an empty list rather than an exception. The result is a list
        /// because every document matching the id is returned.
        /// </summary>
        public static IList<TDocument> FetchDBRefAs<TDocument>(this MongoDBRef dbRef, IMongoDatabase database)
        {
            if (database is null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            if (dbRef == null)
            {
                return new List<TDocument>();
            }

            var collection = database.GetCollection<TDocument>(dbRef.CollectionName);
            var filter = Builders<TDocument>.Filter.Eq(Constants.MongoDefaultId, dbRef.Id);
            return collection.Find(filter).ToList();
        }

        public static TDocument? FetchDBRefAs<TDocument>(
            this ObjectId dbRef,
            IMongoDatabase database,
            string? collectionName = null)
            where TDocument : BaseIdMongoModel, new()
        {
            if (database is null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            // Takes the first name available: the explicit argument, then a
            // CollectionRelatedAttribute on the argument's runtime type (ObjectId), then the name
            // derived from TDocument.
            collectionName ??= dbRef.GetType().GetAttributeValue((CollectionRelatedAttribute x) => x.CollectionName)
                ?? new TDocument().GetType().Name.Replace(Constants.MongoModelSuffix, string.Empty, StringComparison.OrdinalIgnoreCase).ToLowerInvariant();

            if (collectionName is null)
            {
                throw new ArgumentNullException("You should use CollectionRelatedAttribute on ObjectId");
            }

            var collection = database.GetCollection<TDocument>(collectionName);
            var filter = Builders<TDocument>.Filter.Eq(Constants.MongoDefaultId, dbRef);
            return collection.Find(filter).FirstOrDefault();
        }

        /// <summary>
        /// Every reference in the set must name the same collection. For example, refs to "a", "a"
        /// and "b" yield two distinct names, and the call throws NotSupportedException. A null or
        /// empty set returns an empty list.
        /// </summary>
        public static IList<TDocument> FetchDBRefAs<TDocument>(this HashSet<MongoDBRef> dbRefs, IMongoDatabase database)
        {
            if (database is null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            if (dbRefs == null || dbRefs.Count() < 1)
            {
                return new List<TDocument>();
            }
            var collectionNames = dbRefs.Select(x => x.CollectionName).Distinct().ToList();
            if (collectionNames.Count > 1)
            {
                throw new NotSupportedException("Multi collection is unsupported");
            }

            var collectionName = collectionNames.First();
            var collection = database.GetCollection<TDocument>(collectionName);
            // Matches any document whose id appears among the references' ids, all in a single
            // query.
            var filter = Builders<TDocument>.Filter.In(Constants.MongoDefaultId, dbRefs.Select(x => x.Id));
            return collection.Find(filter).ToList();
        }

        /// <summary>
        /// Unlike the MongoDBRef overload, a null or empty set returns null rather than an empty
        /// list. That check runs before the database check, so an empty set with a null database
        /// also returns null.
        /// </summary>
        public static IEnumerable<TDocument>? FetchDBRefAs<TDocument>(
              this HashSet<ObjectId> dbRefs,
              IMongoDatabase database,
              string? collectionName = null)
              where TDocument : BaseIdMongoModel, new()
        {
            if (dbRefs == null || dbRefs.Count() < 1)
            {
                return null;
            }

            if (database is null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            // Uses the same name order as the single-id overload, except that the attribute is
            // looked up on HashSet<ObjectId>.
            collectionName ??= dbRefs.GetType().GetAttributeValue((CollectionRelatedAttribute x) => x.CollectionName)
                ?? new TDocument().GetType().Name.Replace(Constants.MongoModelSuffix, string.Empty, StringComparison.OrdinalIgnoreCase).ToLowerInvariant();

            if (collectionName is null)
            {
                throw new ArgumentNullException("You should use CollectionRelatedAttribute on ObjectId");
            }

            var collection = database.GetCollection<TDocument>(collectionName);
            var filter = Builders<TDocument>.Filter.In(Constants.MongoDefaultId, dbRefs);
            return collection.Find(filter).ToList();
        }
    }
}

/*
 * Extension helpers over the MongoDB C# driver for projecting, paging, filling references and
 * building aggregation pipelines. Find queries can be narrowed to a DTO by building an inclusion
 * projection from the property names that the stored model and the DTO share, then deserializing
 * the raw BsonDocuments. Reference properties are filled by fetching a MongoDBRef for each item in
 * turn. Paged table queries join match, optional lookup, sort and a $facet stage, so one result
 * document carries both the total count and one page of items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MelvaRex.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

namespace MelvaRex;

public static class MongoDbHelper
{

    /// <summary>
    /// Receives an IFindFluent and a model and returns a List of the model's type, projected to its properties.
    /// </summary>
    public static List<TDto> ToList<T, TDto>(this IFindFluent<T, T> query, TDto model)
        where T : BaseIdMongoModel, new()
        where TDto : BaseIdMongoModel, new()
    {
        // CustomProject yields BsonDocuments, which are full documents when no projection applies;
        // each is deserialized into TDto, so DTO fields left out of the projection keep their
        // default values.
        return query.CustomProject(model).ToList().Select(x => BsonSerializer.Deserialize<TDto>(x))
            .ToList();
    }
    
    public static TDto FirstOrDefault<T, TDto>(this IFindFluent<T, T> query, TDto model)
        where T : BaseIdMongoModel, new()
        where TDto : BaseIdMongoModel, new()
    {
        var bson = query.CustomProject(model).FirstOrDefault();
        // When no document matches, the result is default(TDto) rather than an exception.
        return bson == null ? default : BsonSerializer.Deserialize<TDto>(bson);
    }
    
    public static async Task<List<T>> ToListAsync<T>(this ConfiguredTaskAwaitable<IAsyncCursor<T>> cursor) where T : BaseIdMongoModel
    {
        // The cursor task was already configured by the caller, so awaiting it here only unwraps
        // the cursor before it is drained.
        var cursorAwaited = await cursor;
        return await cursorAwaited.ToListAsync().ConfigureAwait(false);
    }
    
    public static async Task<T> FirstOrDefaultAsync<T>(this ConfiguredTaskAwaitable<IAsyncCursor<T>> cursor) where T : BaseIdMongoModel
    {
        var cursorAwaited = await cursor;
        return await cursorAwaited.FirstOrDefaultAsync().ConfigureAwait(false);
    }

    public static IFindFluent<T, T> SkipAndTake<T>(this IFindFluent<T, T> query, Expression<Func<T, object>> sortBy,
        int skip, int take) where T : BaseIdMongoModel, new()
    {
        // Skip and Limit count over the ascending order set by sortBy, so a page is a slice of
        // that ordering.
        return query
            .SortBy(sortBy)
            .Skip(skip)
            .Limit(take);
    }

    public static List<T> IncludeRef<T, TRef>(this List<T> list, Func<T, ObjectDbRef<TRef>> reference,
        IMongoDBDataAccessLayer mongoDbContext
    )
        where T : BaseIdMongoModel, new()
        where TRef : BaseIdMongoModel, new()
    {
        // Elements are changed in place and the same list instance is returned.
        if (list == null) return list;
        list.ForEach(x => { IncludeRef(x, reference, mongoDbContext); });
        return list;
    }

    /// <summary>
    /// Fill the attribute which contains a [BsonRef]. Before using this method must check it isn't null.
    /// </summary>
    /// <returns>Object of type T with the inner Reference filled</returns>
    public static T IncludeRef<T, TRef>(this T model, Func<T, ObjectDbRef<TRef>> func,
        IMongoDBDataAccessLayer mongoDbContext) where T : BaseIdMongoModel, new()
    {
        if (model == null) return model;
        var reference = func.Invoke(model);
        // A null wrapper is skipped; otherwise Value becomes the first fetched document, or null
        // when the reference resolves to nothing.
        if (reference != null)
        {
            reference.Value = MongoDbExtensions.FetchDBRefAs<TRef>(reference.DbRef, mongoDbContext.CurrentDatabase)
                .FirstOrDefault();
        }

        return model;
    }

    public static List<T> Include<T, TRef>(this List<T> list, Expression<Func<T, TRef>> reference,
        IMongoDBDataAccessLayer mongoDbContext)
        where T : BaseIdMongoModel, new()
        where TRef : BaseIdMongoModel, new()
    {
        if (list == null) return list;
        list.ForEach(x => { Include(x, reference, mongoDbContext); });
        return list;
    }

    /// <summary>
    /// Fill the attribute which contains a [BsonRef]. Before using this method must check it isn't null.
    /// </summary>
    /// <returns>Object of type T with the inner Reference filled</returns>
    public static T Include<T, TRef>(this T model, Expression<Func<T, TRef>> func,
        IMongoDBDataAccessLayer mongoDbContext) where T : BaseIdMongoModel, new()
        where TRef : BaseIdMongoModel, new()
    {
        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }
        if (func == null)
        {
            throw new ArgumentNullException(nameof(func));
        }

        // Only a direct member access works: for x => x.Owner the name is "Owner", and the
        // reference is read from a sibling property "OwnerDbRef". A lambda whose body is not a
        // MemberExpression, such as one wrapped in a conversion, gives null and throws below.
        var fieldName = (func.Body as MemberExpression)?.Member.Name;
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            throw new ArgumentException("Field not found in the model", nameof(func));
        }
        var dbRefFieldName = fieldName + "DbRef";
        var dbRef = model.GetType().GetProperty(dbRefFieldName)?.GetValue(model) as MongoDBRef;

        var modelTOProperyInfo = model.GetType().GetProperty(fieldName);
        
        var refObject = MongoDbExtensions.FetchDBRefAs<TRef>(dbRef, mongoDbContext.CurrentDatabase).FirstOrDefault();
        // The property is overwritten only when a document was found, so an unresolved reference
        // leaves the current value unchanged.
        if (refObject != null)
        {
            modelTOProperyInfo?.SetValue(model, refObject);
        }
        return model;
    }

    internal static IFindFluent<T, BsonDocument> CustomProject<T, TDto>(this IFindFluent<T, T> query, TDto model)
        where T : BaseIdMongoModel, new()
        where TDto : BaseIdMongoModel, new()
    {
        // A null projection means no narrowing, so whole documents are returned as BsonDocument.
        var projection = ComposeProjectionFromModel<T, TDto>(model);
        return projection == null
            ? query.As<BsonDocument>()
            : query.Project(projection);
    }

    /// <summary>
    /// Returns null when T and TDto are the same type, when model is null, or when they share no
    /// property names. Example: T has Id, Name and Email and TDto has Id and Name, which gives the
    /// default id plus Id and Name. Only names are compared, not property types.
    /// </summary>
    internal static ProjectionDefinition<T> ComposeProjectionFromModel<T, TDto>(TDto model)
        where T : BaseIdMongoModel, new()
        where TDto : BaseIdMongoModel, new()
    {
        // Return all properties if query type is equal to DTO type
        if (typeof(T) == typeof(TDto))
            return null;

        var projection = Builders<T>.Projection.Include(Constants.MongoDefaultId);

        if (model == null)
        {
            return null;
        }

        // To only include Properties in T (DbModel)
        var propNamesDbModel = new T().GetType().GetProperties().Select(a => a.Name).ToList();
        var modelProperties = model.GetType().GetProperties();
        var processed = false;

        foreach (var prop in modelProperties)
        {
            if (!propNamesDbModel.Contains(prop.Name)) continue;
            projection = projection.Include(prop.Name);
            processed = true;
        }

        return processed ? projection : null;
    }

    internal static FilterDefinition<T> GenerateFilter<T>(Expression<Func<T, bool>> expression, bool onlyValid)
        where T : BaseIdMongoModel
    {
        var filter = FilterDefinition<T>.Empty;
        // Starting from Empty means a null expression with onlyValid false yields a filter that
        // matches every document.
        if (expression != null) filter &= Builders<T>.Filter.Where(expression);
        if (onlyValid) filter &= Builders<T>.Filter.Where(x => x.IsValid);
        return filter;
    }

    public static string GetCollectionName(this Type collectionType)
    {
        // Replace removes every occurrence of the suffix, ignoring case, and not only a trailing
        // one; the result is then lowercased.
        return collectionType.Name.Replace(Constants.MongoModelSuffix, string.Empty, StringComparison.OrdinalIgnoreCase).ToLowerInvariant();
    }

    #region Table

    public static async Task<TableResponseModel<TOut>> ExecutePipeline<T, TOut>(this IMongoDBDataAccessLayerV2 mongoContext, BsonDocument sortStage, BsonDocument match,
        string projectionAttribute, TableSearchModel model, List<BsonDocument> lookup = null)
    {
        // The $project stage keeps only TOut properties carrying an attribute whose type name
        // equals projectionAttribute.
        var projection = GenerateProjectionFromModel<TOut>(projectionAttribute);
        return await ExecutePipeline<T, TOut>(mongoContext, sortStage,match, projection, model, lookup);
    }
    public static async Task<TableResponseModel<TOut>> ExecutePipeline<T, TOut>(this IMongoDBDataAccessLayerV2 mongoContext, BsonDocument sortStage, List<BsonDocument> match,
        string projectionAttribute, TableSearchModel model, List<BsonDocument> lookup = null)
    {
        var projection = GenerateProjectionFromModel<TOut>(projectionAttribute);
        return await ExecutePipeline<T, TOut>(mongoContext, sortStage,match, projection, model, lookup);
    }

    public static List<BsonDocument> GetLookupForLeftJoin<TQuery, TtoJoin>(this string nameNewField, string localKey, string propToTake, string foreinKey = Constants.MongoDefaultId) where TQuery : SimpleBaseIdMongoModel<TQuery>, new() where TtoJoin: SimpleBaseIdMongoModel<TtoJoin>, new()
    {
        // The pair of stages is meant to be passed as the lookup argument of ExecutePipeline.
        string collectionToJoin = new TtoJoin().GetCollectionName();
        
        string fieldToTakeFromLookup = $"${nameNewField}.{propToTake}";
        List<BsonDocument> pipeline = new List<BsonDocument>();
        pipeline.Add(new BsonDocument("$lookup", new BsonDocument
        {
            { "from", collectionToJoin },
            { "localField", localKey },
            { "foreignField", foreinKey },
            { "as", nameNewField }
        }));
        // $lookup leaves an array in nameNewField, and $addFields then replaces it with the first
        // propToTake value. Example: nameNewField "Owner" and propToTake "Name" turn Owner into
        // the Name of the first joined document.
        pipeline.Add(new BsonDocument("$addFields", new BsonDocument(nameNewField,new BsonDocument("$first",fieldToTakeFromLookup))));

        return pipeline;
    }
    
    public static async Task<TableResponseModel<TOut>> ExecutePipeline<T, TOut>(this IMongoDBDataAccessLayerV2 mongoContext, BsonDocument sortStage, List<BsonDocument> match, BsonDocument projection, TableSearchModel model, List<BsonDocument> lookup = null)
    {
        // Copying keeps the caller's match list unmodified. The stage order is match, lookup,
        // sort, facet and project, so the join runs only on matched documents.
        var fullMatch = new List<BsonDocument>(match);
        if (lookup != null)
        {
            fullMatch.AddRange(lookup);
        }
        // With a zero-based Page of 2 and a PageSize of 20, Items skips 40 and returns the next
        // 20, projected after paging. TotalItems counts every matched document. When nothing
        // matches, $count produces an empty array and TotalItems ends up with no value.
        fullMatch.AddRange( new List<BsonDocument>{
            sortStage,
            new BsonDocument("$facet", new BsonDocument
            {
                {
                    "TotalItems", new BsonArray
                    {
                        new BsonDocument("$count", "count")
                    }
                },
                {
                    "Items", new BsonArray
                    {
                        new BsonDocument("$skip", model.Page * model.PageSize),
                        new BsonDocument("$limit", model.PageSize),
                        projection
                    }
                }
            }),
            new BsonDocument("$project", new BsonDocument
            {
                {
                    "TotalItems", new BsonDocument("$first", "$TotalItems.count")
                },
                {
                    "Items", 1
                }
            })
        });
        // The driver converts the stage array into a pipeline whose output must deserialize into
        // TableResponseModel's TotalItems and Items fields.
        var pipeline = (PipelineDefinition<T, TableResponseModel<TOut>>)fullMatch.ToArray();
       
        // $facet emits a single document, so FirstOrDefaultAsync reads the whole response.
        return await mongoContext.Set<T>().Aggregate(pipeline).FirstOrDefaultAsync();
    }

    public static async Task<TableResponseModel<TOut>> ExecutePipeline<T, TOut>(this IMongoDBDataAccessLayerV2 mongoContext, BsonDocument sortStage, BsonDocument match, BsonDocument projection, TableSearchModel model, List<BsonDocument> lookup = null)
    {
        var fullMatch = new List<BsonDocument> { match };
        return await ExecutePipeline<T, TOut>(mongoContext, sortStage, fullMatch, projection, model, lookup);
    }

    public static BsonDocument GenerateProjectionFromModel<T>(this string attribute)
    {
        // Attributes are matched by their type's simple name, so the string must include any
        // "Attribute" suffix the type name carries.
        var properties = typeof(T).GetProperties();
        var projectionFields = new BsonDocument();
        properties
            .Where(x => x.CustomAttributes.Any(a => a.AttributeType.Name == attribute))
            .ToList().ForEach(item =>
            {
                projectionFields.Add(item.Name, 1);
            });
        return new BsonDocument("$project", new BsonDocument(projectionFields));
    }

    #endregion

    /// <summary>
    /// Returns the number of distinct lowercased values that occur more than once, not the number
    /// of duplicate records. Example: Ann, ann, Bob, bob, bob and Cy group as ann:2, bob:3 and
    /// cy:1, which returns 2.
    /// </summary>
    public static async Task<int> HasDuplicate<T>(this IMongoDBDataAccessLayerV2 mongoContext, string fieldToCheck)
    {
        var group = new List<BsonDocument>();
        // Step 1 Group all by lowecase Name
        group.Add(new BsonDocument("$group", new BsonDocument
        {
            { "_id", new BsonDocument("$toLower", $"${fieldToCheck}") },
            { "Count", new BsonDocument("$sum", 1) }
        }));
        // Step 2 Match all that exist in more than one record
        group.Add(new BsonDocument("$match", new BsonDocument{
                   { "_id", new BsonDocument("$ne", BsonNull.Value) },
                   { "Count", new BsonDocument("$gt", 1) }
               }));
        // Step 3 Count how many results
        group.Add(new BsonDocument("$count", "Count"));

        var pipeline = (PipelineDefinition<T, CountResultModel>)group.ToArray();
        
        var result = await mongoContext.Set<T>().Aggregate(pipeline).FirstOrDefaultAsync();
        // $count emits no document when no group passes the match, so null here means no
        // duplicates.
        if (result == null)
            return 0;
        
        return result.Count;
    }
}

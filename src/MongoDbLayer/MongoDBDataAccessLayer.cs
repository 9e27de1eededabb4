/*
 * Wraps one MongoDB client to read, insert, replace, upsert, soft- or hard-delete and aggregate
 * model documents in the database named by _dbName. The constructor picks connection-string or
 * X.509 client-certificate setup, and ChangeCurrentDb retargets every later call because
 * CurrentDatabase is resolved on each access. Reads build their filter through
 * MongoDbHelper.GenerateFilter with an onlyValid flag. The model and string overloads of the add
 * and delete methods funnel into their ObjectId versions, where a missing or Empty id means no
 * key. Aggregation helpers return raw BsonDocuments or deserialize them into a DTO.
 */
using MelvaRex.Enums;
using MelvaRex.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MelvaRex
{
	public class MongoDBDataAccessLayer : IMongoDBDataAccessLayer
	{
		/// <summary>
		/// Created once in the constructor and shared by every query and by the sessions
		/// StartSessionTransaction opens.
		/// </summary>
		private readonly MongoClient _mongoClient;
		/// <summary>
		/// Mutable and shared by all callers of this instance, so ChangeCurrentDb on one code path
		/// moves every other path to the new database too.
		/// </summary>
		private string _dbName;

		private MongoClient InitClientWith_X509(string connectionString, string pathToCert, string passphrase)
		{
			var settings = MongoClientSettings.FromConnectionString(connectionString);
			// Pins the client to Stable API version 1 on top of whatever the connection string
			// sets.
			settings.ServerApi = new ServerApi(ServerApiVersion.V1);
			// Loads the certificate file with its passphrase; a bad path or passphrase throws here
			// and so aborts the constructor.
			var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(pathToCert, passphrase);
			settings.SslSettings = new SslSettings
			{
				ClientCertificates = new List<System.Security.Cryptography.X509Certificates.X509Certificate>() { certificate }
			};

			return new MongoClient(settings);
		}

		/// <summary>
		/// Looked up again on each use rather than cached, which is what lets ChangeCurrentDb take
		/// effect on the very next call.
		/// </summary>
		public IMongoDatabase CurrentDatabase => _mongoClient.GetDatabase(_dbName);

		public MongoDBDataAccessLayer(MongoConfigModel configModel)
		{
			if (string.IsNullOrWhiteSpace(configModel.ConnectionString))
			{
				throw new Exception("The Connection to the mongo db is not set in the startup services: use: 'services.AddMongoConnection(\"mongodb://localhost:27017\",DbName);'");
			}

			// Any ConnectionType other than the two handled throws, so no instance exists without
			// a client.
			switch (configModel.ConnectionType)
			{
				case ConnectionType.SCRAM:
					_mongoClient = new MongoClient(configModel.ConnectionString);
					break;

				case ConnectionType.X509:
					_mongoClient = InitClientWith_X509(configModel.ConnectionString, configModel.CertificatePath, configModel.CertificatePassphrase);
					break;
				default:
					throw new Exception("Unhandled connection type!");
			}

			_dbName = configModel.DbName;
		}

		public void ChangeCurrentDb(string dbName)
		{
			_dbName = dbName;
		}

		/// <summary>
		/// Returns the fluent find without running it; the caller enumerates, sorts or limits it.
		/// </summary>
		public IFindFluent<T, T> Get<T>(Expression<Func<T, bool>> expression = null, bool onlyValid = true, string collectionName = null) where T : BaseIdMongoModel
		{
			var filter = MongoDbHelper.GenerateFilter(expression, onlyValid);

			return CurrentDatabase.Set<T>(collectionName).Find(filter);
		}

		public T GetOne<T>(object id, bool onlyValid = true, string collectionName = null) where T : BaseIdMongoModel
		{
			// Yields the first matching document, or null when none matches.
			return Get<T>(PrepareFilterForGetOne<T>(id), onlyValid, collectionName)
				.FirstOrDefault();
		}

		private Expression<Func<T, bool>> PrepareFilterForGetOne<T>(object id) where T : BaseIdMongoModel
		{
			// A null or malformed id makes ObjectId.Parse throw instead of returning null.
			var parsedId = ObjectId.Parse(id?.ToString());

			return x => x.Id == parsedId;
		}

		public ObjectId GetIdIfExists<T>(Expression<Func<T, bool>> expression, bool onlyValid = true, string collectionName = null) where T : BaseIdMongoModel
		{
			// A null expression returns ObjectId.Empty rather than taking the first document of
			// the whole collection.
			if (expression == null)
				return ObjectId.Empty;

			var model = Get(expression, onlyValid, collectionName)?.FirstOrDefault();

			return model?.Id ?? ObjectId.Empty;
		}

		public ConfiguredTaskAwaitable<IAsyncCursor<T>> GetAsync<T>(Expression<Func<T, bool>> expression = null, bool onlyValid = true) where T : BaseIdMongoModel
		{
			var filter = MongoDbHelper.GenerateFilter(expression, onlyValid);

			return CurrentDatabase.Set<T>().FindAsync(filter).ConfigureAwait(false);
		}

		/// <summary>
		/// Upsert by id: a lookup decides between replacing the stored document and inserting a new
		/// one.
		/// </summary>
		public void AddOrReplaceOne<TModel>(TModel document, ObjectId? key = null, string collectionName = null) where TModel : BaseMongoModel
		{
			if (document == null)
				return;

			// A null or Empty key falls back to the document's own Id; with key null and
			// document.Id X, the filter matches the key named by Constants.MongoDefaultId equal to
			// X.
			if (key == null || key == ObjectId.Empty)
				key = document.Id;

			var filter = new BsonDocument { { Constants.MongoDefaultId, key.Value } };

			var tempResult = CurrentDatabase.Set<TModel>(collectionName).Find(filter).FirstOrDefault();
			if (tempResult != null)
			{
				// UpdatedAt is stamped only on the replace path; an insert keeps whatever value
				// the document already holds.
				document.UpdatedAt = DateTime.UtcNow;

				CurrentDatabase.Set<TModel>(collectionName).ReplaceOne(filter, document);
			}
			else
			{
				CurrentDatabase.Set<TModel>(collectionName).InsertOne(document);
			}
		}

		public void AddOrReplaceOne<TModel>(TModel document, string key, string collectionName = null) where TModel : BaseMongoModel
		{
			if (document == null)
				return;

			// A string that is not a valid ObjectId becomes ObjectId.Empty, so "abc" ends up keyed
			// by document.Id.
			if (ObjectId.TryParse(key, out var temp_id))
			{
				AddOrReplaceOne(document, temp_id, collectionName);
			}
			else
			{
				AddOrReplaceOne(document, ObjectId.Empty, collectionName);
			}
		}

		public void AddOrReplaceOne<T>(T document, Dictionary<string, object> filters, string collectionName = null) where T : BaseMongoModel
		{
			if (document == null)
				return;

			if (filters != null)
			{
				// Each dictionary entry becomes an equality match on that field name and value.
				var filter = new BsonDocument(filters);

				var tempResult = CurrentDatabase.Set<T>(collectionName).Find(filter).FirstOrDefault();
				if (tempResult != null)
				{
					document.UpdatedAt = DateTime.UtcNow;

					CurrentDatabase.Set<T>(collectionName).ReplaceOne(filter, document);
				}
				else
				{
					CurrentDatabase.Set<T>(collectionName).InsertOne(document);
				}
			}
			else
			{
				// Without filters nothing is looked up, so a plain insert happens.
				CurrentDatabase.Set<T>(collectionName).InsertOne(document);
			}
		}

		#region BulkWrite

		/// <summary>
		/// Builds one upserting replace per document and sends them all in a single BulkWrite.
		/// </summary>
		public void UpsertDocuments<T>(IEnumerable<T> documents, Expression<Func<T, FilterDefinition<T>>> filters = null, string collectionName = null) where T : class, new()
		{
			if (documents == null)
				return;
			// The default filter serializes the document through BsonDocumentWrapper and matches
			// on its serialized id field.
			filters ??= x => new BsonDocument(Constants.MongoDefaultId, new BsonDocumentWrapper(x)[Constants.MongoDefaultId]);

			var bulkOps = new List<WriteModel<T>>();

			// Instantiates T only to read its runtime type, which is why T needs a parameterless
			// constructor.
			var type = new T().GetType();
			
			foreach (var document in documents)
			{
				// For id-bearing models, copies the Id of the stored match onto the incoming
				// document, since MongoDB rejects a replacement whose id differs from the stored
				// one.
				if (type.IsSubclassOf(typeof(BaseIdMongoModel)))
				{
					var receivedDoc = CurrentDatabase.Set<T>(collectionName).Find(filters.Compile()(document!)).FirstOrDefault() as BaseIdMongoModel;
					if (receivedDoc != null && document != null)
						(document as BaseIdMongoModel)!.Id = receivedDoc.Id;
				}

				var upsertOne = new ReplaceOneModel<T>(filters.Compile()(document!), document)
				{
					IsUpsert = true
				};
				bulkOps.Add(upsertOne);
			}
			CurrentDatabase.Set<T>(collectionName).BulkWrite(bulkOps);
		}

		public TModelId InsertDocument<TModelId>(TModelId document, Expression<Func<TModelId, FilterDefinition<TModelId>>> filter) where TModelId : BaseIdMongoModel, new()
		{
			if (document == null)
				return null;

			// Returns the stored match instead of inserting when the filter already finds one;
			// otherwise the passed instance is inserted and returned.
			var existing = CurrentDatabase.Set<TModelId>().Find(filter.Compile()(document)).FirstOrDefault();
			if (existing != null)
				return existing;

			CurrentDatabase.Set<TModelId>().InsertOne(document);
			return document;
		}

		#endregion BulkWrite

		#region Delete

		public async Task<bool> SoftDeleteAsync<T>(T model) where T : BaseIdMongoModel, new()
		{
			if (model == null)
				return false;

			return await SoftDeleteAsync<T>(model.Id);
		}

		public async Task<bool> SoftDeleteAsync<T>(string key) where T : BaseIdMongoModel, new()
		{
			if (key == null)
				return false;

			// An unparseable key returns false without touching the database.
			if (ObjectId.TryParse(key, out var temp_id))
				return await SoftDeleteAsync<T>(temp_id);

			return false;
		}

		public async Task<bool> SoftDeleteAsync<T>(ObjectId? key) where T : BaseIdMongoModel, new()
		{
			if (!key.HasValue || key.Value == ObjectId.Empty)
				return false;

			var filter = new BsonDocument { { Constants.MongoDefaultId, key.Value } };

			// Marks the document invalid by setting IsValid to false; the document itself stays
			// stored.
			var update = Builders<T>.Update.Set("IsValid", false);

			var tempResult = await CurrentDatabase.Set<T>().FindOneAndUpdateAsync(filter, update).ConfigureAwait(false);

			// FindOneAndUpdate returns null when no document matched, so true means one was found
			// and updated.
			return tempResult != null;
		}

		public async Task<bool> DeleteAsync<T>(T model) where T : BaseIdMongoModel, new()
		{
			if (model == null)
				return false;

			return await DeleteAsync<T>(model.Id);
		}

		public async Task<bool> DeleteAsync<T>(string key) where T : BaseIdMongoModel, new()
		{
			if (key == null)
				return false;

			if (ObjectId.TryParse(key, out var temp_id))
				return await DeleteAsync<T>(temp_id);

			return false;
		}

		public async Task<bool> DeleteAsync<T>(ObjectId? key) where T : BaseIdMongoModel, new()
		{
			// Any exception is written to debug output and reported as false, the same result as
			// not finding the document.
			try
			{
				if (!key.HasValue || key.Value == ObjectId.Empty)
					return false;

				var filter = new BsonDocument { { Constants.MongoDefaultId, key.Value } };

				var tempResult = await CurrentDatabase.Set<T>().FindOneAndDeleteAsync(filter).ConfigureAwait(false);


				return tempResult != null;
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
				return false;
			}
		}

		#endregion Delete

		public List<CountModel> FindDuplicate<T>(Expression<Func<T, object>> compareField) where T : BaseIdMongoModel, new()
		{
			// Unwraps the Convert node C# adds when a value-type property is returned as object,
			// so x => x.Age yields the member name "Age" to group on.
			var field = ((MemberExpression)(compareField.Body is UnaryExpression unary ? unary.Operand : compareField.Body)).Member.Name;

			var pipeline = GetDuplicate(field);

			var results = CurrentDatabase.Set<T>().Aggregate<BsonDocument>(pipeline).ToList();

			// Each grouped result becomes a CountModel holding the duplicated value and its Count.
			return results.Select(x => BsonSerializer.Deserialize<CountModel>(x)).ToList();
		}

		#region Aggregation

		public List<BsonDocument> Aggregate<T>(BsonDocument[] pipeline) where T : BaseIdMongoModel, new()
		{
			return CurrentDatabase.Set<T>().Aggregate<BsonDocument>(pipeline).ToList();
		}

		public List<TDto> Aggregate<T, TDto>(BsonDocument[] pipeline) where T : BaseIdMongoModel, new()
		{
			var results = CurrentDatabase.Set<T>().Aggregate<BsonDocument>(pipeline).ToList();

			return results.Select(x => BsonSerializer.Deserialize<TDto>(x)).ToList();
		}

		/// <summary>
		/// Projects only the field, groups by its value counting occurrences, then keeps groups
		/// with Count at least 2; values a, a, b give one result, _id "a" with Count 2.
		/// </summary>
		public BsonDocument[] GetDuplicate(string field)
		{
			return new BsonDocument[]
			{
				new BsonDocument("$project", new BsonDocument { { "_id", 0 }, { field, 1 } } ),
				new BsonDocument("$group", new BsonDocument { { "_id", $"${field}" }, { "Count", new BsonDocument("$sum", 1) } }),
				new BsonDocument("$match", new BsonDocument("Count", new BsonDocument("$gte", 2)))
			};
		}

		#endregion Aggregation

		#region Transactions

		public Task<IClientSessionHandle> StartSessionTransaction()
		{
			// Only opens a session; starting a transaction on it and disposing the handle is left
			// to the caller.
			return _mongoClient.StartSessionAsync();
		}
		#endregion Transactions
	}
}

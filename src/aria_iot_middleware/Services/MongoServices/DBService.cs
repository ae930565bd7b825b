/*
 * Reads and writes MongoDB through one MongoClient per instance: company and user records in the
 * middleware's own database, and raw documents in databases named by a prefix, one collection per
 * topic. The constructor reads the static connection string, so set it first. Time-window reads
 * turn dates into ObjectId bounds, and both metrics methods count or summarize that read in
 * memory.
 */
using System.Globalization;
using aria_iot_middleware.Model.Company;
using MongoDB.Bson;
using MongoDB.Driver;

namespace aria_iot_middleware.Services.MongoServices
{
    public class DBService : IDBService
    {
        public static string connectionString = "mongodb://localhost:27017";
        // The middleware's own database, holding the users and companies collections.
        public const string middlewareDb = "aria_middleware";
        private readonly MongoClient _client;

        public DBService() => _client = new MongoClient(connectionString);

        /// <summary>
        /// MongoDB creates databases and collections on their first write.
        /// </summary>
        private IMongoCollection<T> Collection<T>(string dbName, string collectionName) => _client.GetDatabase(dbName).GetCollection<T>(collectionName);

        private IMongoCollection<User> Users => Collection<User>(middlewareDb, "users");
        private IMongoCollection<Company> Companies => Collection<Company>(middlewareDb, "companies");

        public async Task<bool> InsertDocument(string dbName, string collectionName, BsonDocument document)
        {
            await Collection<BsonDocument>(dbName, collectionName).InsertOneAsync(document);
            return true;
        }

        /// <summary>
        /// Inserts the user into any named database and collection; the driver sets user.Id, which
        /// UpdateUser then matches on.
        /// </summary>
        public bool CreateDatabase(string companyPrefix, string collectionName, User user)
        {
            Collection<User>(companyPrefix, collectionName).InsertOne(user);
            return true;
        }

        /// <summary>
        /// Replaces the whole stored user with that Id; false when none matches, as nothing is
        /// upserted.
        /// </summary>
        public bool UpdateUser(User user) => Users.ReplaceOne(u => u.Id == user.Id, user).MatchedCount > 0;

        public bool AddToCollection(string dbName, string collectionName, BsonDocument document)
        {
            Collection<BsonDocument>(dbName, collectionName).InsertOne(document);
            return true;
        }

        public List<BsonDocument> GetCollections(string dbName) => _client.GetDatabase(dbName).ListCollections().ToList();

        /// <summary>
        /// The value is compared as a string, so numeric or ObjectId fields never match.
        /// </summary>
        public Task<List<User>> GetDocument(string dbName, string collectionName, string field, string value) => GetDocument(dbName, collectionName, new BsonDocument(field, value));

        // A message's arrival time is the creation time of its ObjectId, so the window is an _id range.
        public Task<List<BsonDocument>> GetDocument(string dbName, string collectionName, string fieldName, string dateFrom, string dateTo)
        {
            // Inclusive at both ends: dateFrom gives the lowest ObjectId of its second and dateTo
            // the highest; from 1000 s gives 000003e8 and sixteen zeros. Documents without
            // fieldName still return, holding only _id.
            var filter = Builders<BsonDocument>.Filter;
            return Collection<BsonDocument>(dbName, collectionName)
                .Find(filter.Gte("_id", IdAt(dateFrom, '0')) & filter.Lte("_id", IdAt(dateTo, 'f')))
                .Project(Builders<BsonDocument>.Projection.Include(fieldName))
                .ToListAsync();
        }

        private static ObjectId IdAt(string date, char fill)
        {
            // A date with no offset is taken as UTC; text that does not parse throws
            // FormatException.
            var seconds = DateTimeOffset.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUnixTimeSeconds();
            return new ObjectId(((uint)seconds).ToString("x8") + new string(fill, 16));
        }

        public Task<List<User>> GetDocument(string dbName, string collectionName, BsonDocument document) => Collection<User>(dbName, collectionName).Find(document).ToListAsync();

        public async Task<bool> AddCompanyAsync(Company company)
        {
            await Companies.InsertOneAsync(company);
            return true;
        }

        public async Task<bool> UpdateCompanyUsersAsync(ObjectId? configId, Company company)
        {
            // A given configId wins over the company's own Id; only the Users field is
            // overwritten.
            var id = configId ?? company.Id;
            var result = await Companies.UpdateOneAsync(c => c.Id == id, Builders<Company>.Update.Set(c => c.Users, company.Users));
            return result.MatchedCount > 0;
        }

        public Task<User> GetUserAsync(string _id)
        {
            var id = ObjectId.Parse(_id);
            // Throws when the id is not a valid ObjectId or when no user has it.
            return Users.Find(u => u.Id == id).SingleAsync();
        }

        /// <summary>
        /// Both fields must equal the stored values exactly; null when no user matches.
        /// </summary>
        public async Task<User?> GetUserAsync(string username, string password) => await Users.Find(u => u.Username == username && u.Password == password).FirstOrDefaultAsync();

        public async Task<List<BsonDocument>> GetDatabasesAsync() => await (await _client.ListDatabasesAsync()).ToListAsync();

        public Task<List<BsonDocument>> GetAllDocuments(User user, string dbName, string collectionName) => Collection<BsonDocument>(dbName, collectionName).Find(new BsonDocument()).ToListAsync();

        public async Task<Dictionary<string, int>> GetMetricsAsync(string databasePrefix, string topic, string key, string dateFrom, string dateTo)
        {
            var messages = await GetDocument(databasePrefix, topic, key, dateFrom, dateTo);
            // Documents lacking key are skipped and values grouped by their string form: states
            // on, off, on give on 2 and off 1.
            return messages.Where(m => m.Contains(key)).GroupBy(m => m[key].ToString()!).ToDictionary(g => g.Key, g => g.Count());
        }

        public async Task<Dictionary<string, double>> GetMetricsStatsAsync(string databasePrefix, string topic, string key, string dateFrom, string dateTo)
        {
            var messages = await GetDocument(databasePrefix, topic, key, dateFrom, dateTo);
            // Non-numeric values are dropped; with none left, DefaultIfEmpty makes min, max and
            // average 0. Powers 1, 2.0 and 6 give count 3, min 1, max 6, average 3.
            var values = messages.Where(m => m.Contains(key) && m[key].IsNumeric).Select(m => m[key].ToDouble()).ToList();
            return new Dictionary<string, double>
            {
                { "count", values.Count },
                { "min", values.DefaultIfEmpty().Min() },
                { "max", values.DefaultIfEmpty().Max() },
                { "average", values.DefaultIfEmpty().Average() }
            };
        }

        public Task InsertMQTTToDatabase(string databasePrefix, string topic, BsonDocument doc) => Collection<BsonDocument>(databasePrefix, topic).InsertOneAsync(doc);

        public async Task<bool> DeleteDocuments(List<ObjectId> ids, string dbName, string collectionName)
        {
            // False when nothing was deleted, such as a second delete of the same ids.
            var result = await Collection<BsonDocument>(dbName, collectionName).DeleteManyAsync(Builders<BsonDocument>.Filter.In("_id", ids));
            return result.DeletedCount > 0;
        }

        public List<BsonDocument> RefreshDatabases() => _client.ListDatabases(CancellationToken.None).ToList();

        /// <summary>
        /// Exact, case-sensitive match on the name each database listing reports.
        /// </summary>
        public bool IsDatabaseExist(string dbName) => RefreshDatabases().Any(d => d["name"] == dbName);

        public bool IsClientExist(string clientName, string? prefix = null)
        {
            var filter = new BsonDocument("Name", clientName);
            if (prefix != null) filter.Add("Prefix", prefix);
            return Companies.Find(filter).Any();
        }
    }
}

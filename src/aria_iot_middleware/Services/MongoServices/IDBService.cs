using aria_iot_middleware.Model.Company;
using MongoDB.Bson;

namespace aria_iot_middleware.Services.MongoServices
{
    /// <summary>
    /// Defines the contract of the IDBService service.
    /// </summary>
    public interface IDBService
    {
        /// <summary>
        /// Insert bson document in to a collection.
        /// </summary>
        /// <param name="dbName">Company database.</param>
        /// <param name="collectionName">Collection to store the document.</param>
        /// <param name="document">Bson document.</param>
        Task<bool> InsertDocument(string dbName, string collectionName, BsonDocument document);

        /// <summary>
        /// Adds a new company database where all devices and data streams from the users are stored.
        /// </summary>
        /// <param name="companyPrefix">The database name where to create the company database.</param>
        /// <param name="user">User information.</param>
        bool CreateDatabase(string companyPrefix, string collectionName, User user);

        /// <summary>
        /// Updates a user in the users collection with new authentication information.
        /// </summary>
        /// <param name="user">User to be updated.</param>
        /// <returns>True for success updating the user, false otherwise.</returns>
        bool UpdateUser(User user);

        /// <summary>
        /// Adds documents to an existing database.
        /// </summary>
        /// <param name="dbName">The database name.</param>
        /// <param name="collectionName">The collection name where the document will be added.</param>
        /// <param name="document">The document that will be added to the database.</param>
        /// <returns>True for success adding the document, false otherwise.</returns>
        bool AddToCollection(string dbName, string collectionName, BsonDocument document);

        /// <summary>
        /// Gets the corresponding MongoDB Collections of a specific database.
        /// </summary>
        /// <param name="dbName">The database name to get the Collection from.</param>
        List<BsonDocument> GetCollections(string dbName);

        /// <summary>
        /// Gets a specific database client information from a collection.
        /// </summary>
        /// <param name="dbName">The database where the client is.</param>
        /// <param name="collectionName">The collection to search in.</param>
        /// <param name="field">The field to match.</param>
        /// <param name="value">The value the field must have.</param>
        Task<List<User>> GetDocument(string dbName, string collectionName, string field, string value);

        /// <summary>
        /// Gets all the MQTT messages inside a specific topic collection within a time frame specified.
        /// </summary>
        /// <param name="dbName">The database.</param>
        /// <param name="collectionName">The MQTT Topic.</param>
        /// <param name="fieldName">The project.</param>
        /// <param name="dateFrom">The initial date.</param>
        /// <param name="dateTo">The final date.</param>
        Task<List<BsonDocument>> GetDocument(string dbName, string collectionName, string fieldName, string dateFrom, string dateTo);

        /// <summary>
        /// Gets a document from a database.
        /// </summary>
        /// <param name="dbName">The database name.</param>
        /// <param name="collectionName">The collection to find the document.</param>
        /// <param name="document">The document query to search in the collection.</param>
        /// <returns>The list of documents from a query.</returns>
        Task<List<User>> GetDocument(string dbName, string collectionName, BsonDocument document);

        /// <summary>
        /// Used to register a new client which is a customer.
        /// </summary>
        /// <param name="company">The company model.</param>
        Task<bool> AddCompanyAsync(Company company);

        /// <summary>
        /// The config id is a nullable ObjectId, so callers may pass null. Whatever an
        /// implementation does when it is null is part of this contract and must stay consistent
        /// across implementations.
        /// </summary>
        Task<bool> UpdateCompanyUsersAsync(ObjectId? configId, Company company);

        /// <summary>
        /// Unlike the overload taking two strings, this lookup is declared with a non-nullable
        /// User. Implementations must therefore return a User or throw, and callers get no null
        /// signal for a missing id.
        /// </summary>
        Task<User> GetUserAsync(string _id);

        /// <summary>
        /// Returns a nullable User, so callers must handle a null result before using it. The
        /// credential overload and the id overload are told apart only by parameter count, so
        /// passing one string selects the id lookup.
        /// </summary>
        Task<User?> GetUserAsync(string username, string password);

        /// <summary>
        /// This is the asynchronous counterpart of RefreshDatabases. Both return databases as
        /// BsonDocument lists, so callers read entries the same way whichever form they use.
        /// </summary>
        Task<List<BsonDocument>> GetDatabasesAsync();

        /// <summary>
        /// The User is passed alongside the database and collection names. Implementations can
        /// therefore take the requesting user into account rather than relying only on the two
        /// names.
        /// </summary>
        Task<List<BsonDocument>> GetAllDocuments(User user, string dbName, string collectionName);

        /// <summary>
        /// Gets the total count and the species count of all data values that arrived into the middleware.
        /// </summary>
        /// <param name="databasePrefix">The database to search on.</param>
        /// <param name="topic">The topic or collection where to search on.</param>
        /// <param name="key">The specific metric to search on.</param>
        /// <returns>A dictionary where the key is the data value and the value corresponds of amount of times it was found.</returns>
        Task<Dictionary<string, int>> GetMetricsAsync(string databasePrefix, string topic, string key, string dateFrom, string dateTo);

        /// <summary>
        /// Gets the total count and the species count of all data values that arrived into the middleware.
        /// </summary>
        /// <param name="databasePrefix">The database to search on.</param>
        /// <param name="topic">The topic or collection where to search on.</param>
        /// <param name="key">The specific metric to search on.</param>
        Task<Dictionary<string, double>> GetMetricsStatsAsync(string databasePrefix, string topic, string key, string dateFrom, string dateTo);

        /// <summary>
        /// Inserts a MongoDB Document to the corresponding database topic.
        /// </summary>
        /// <param name="databasePrefix">The database.</param>
        /// <param name="topic">The collection or topic.</param>
        /// <param name="doc">The MongoDB Document.</param>
        Task InsertMQTTToDatabase(string databasePrefix, string topic, BsonDocument doc);


        /// <summary>
        /// Deletes a set of documents from a collection in a database.
        /// </summary>
        /// <param name="ids">The list of ids of the documents to be deleted.</param>
        /// <param name="dbName">The database name where the collection is.</param>
        /// <param name="collectionName">The collection name where the documents are.</param>
        /// <returns>True for success deleting the documents. False otherwise.</returns>
        Task<bool> DeleteDocuments(List<ObjectId> ids, string dbName, string collectionName);

        /// <summary>
        /// Gets all current databases in the connected MongoDB server if found.
        /// </summary>
        List<BsonDocument> RefreshDatabases();

        /// <summary>
        /// This check is synchronous, unlike most lookups here. Calling it from async request code
        /// blocks the calling thread until it returns.
        /// </summary>
        bool IsDatabaseExist(string dbName);

        /// <summary>
        /// The prefix defaults to null, so a call with only a client name is valid. Implementations
        /// must define their behaviour for the null case as well as for a supplied prefix.
        /// </summary>
        bool IsClientExist(string clientName, string? prefix = null);
    }
}

/*
 * Runs xUnit tests of DBService against the in-memory MongoDB server and of MQTTClient against a
 * mosquitto broker, both on free loopback ports. Servers is one fixture shared by every test in
 * MiddlewareTests, so all tests see the same stored data. Messages go out through mosquitto_pub,
 * and the tests poll the database until documents appear.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using aria_iot_middleware.Model;
using aria_iot_middleware.Model.Company;
using aria_iot_middleware.Services.MongoServices;
using MongoDB.Bson;
using Xunit;

// Starts the MongoDB stand-in and mosquitto on free ports and connects the program's MQTT client.
public class Servers : IDisposable
{
    /// <summary>
    /// Assigned by StartBroker, which the restart test calls again.
    /// </summary>
    public Process Broker = null!;
    public MQTTClient Mqtt;

    public Servers()
    {
        var mongoPort = FreePort();
        _ = MongoStub.Start(mongoPort);
        // Must come before the field initializer in MiddlewareTests builds its DBService.
        DBService.connectionString = $"mongodb://127.0.0.1:{mongoPort}";
        MQTT.port = FreePort();
        StartBroker();
        Mqtt = new MQTTClient();
        Mqtt.ConnectAsync().Wait();
        Thread.Sleep(500);
    }

    public void StartBroker()
    {
        Broker = Process.Start("mosquitto", $"-p {MQTT.port}");
        // Polls a TCP connection every 100 ms until mosquitto accepts, with no time limit.
        while (true)
            try { new TcpClient("127.0.0.1", MQTT.port).Dispose(); return; }
            catch (SocketException) { Thread.Sleep(100); }
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port, released again so a server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => Broker.Kill();
}

public class MiddlewareTests : IClassFixture<Servers>
{
    private readonly Servers _servers;
    private readonly DBService _db = new DBService();

    public MiddlewareTests(Servers servers) => _servers = servers;

    static void Publish(string topic, string message, params string[] options)
    {
        // Extra options such as -r go before the port, topic and message.
        Process.Start("mosquitto_pub", options.Concat(new[] { "-p", MQTT.port.ToString(), "-t", topic, "-m", message }))!.WaitForExit();
    }

    Task<List<BsonDocument>> All(string dbName, string topic) => _db.GetAllDocuments(new User(), dbName, topic);

    // Waits a while for at least count documents in the collection.
    async Task<List<BsonDocument>> Stored(string dbName, string topic, int count)
    {
        // Up to 30 polls 100 ms apart, about three seconds; the final read is returned even if
        // short, so the caller's assertion shows the shortfall.
        for (int i = 0; i < 30 && (await All(dbName, topic)).Count < count; i++) await Task.Delay(100);
        return await All(dbName, topic);
    }

    [Fact(Timeout = 60000)]
    public async Task StoresMessagesByTopicOnceAcrossReconnects()
    {
        Publish("MP_Energy_Monitoring", "{\"power\": 12.5}");
        // The test expects the topic's text before its first underscore to name the database and
        // the whole topic the collection, with the JSON number kept as 12.5.
        Assert.Equal(12.5, (await Stored("MP", "MP_Energy_Monitoring", 1)).Single()["power"]);
        Publish("Vib_Temp_Measurements", "{\"temp\": 40}");
        Assert.Single(await Stored("Vib", "Vib_Temp_Measurements", 1));

        // Killing and restarting the broker on the same port exercises the client's reconnect.
        _servers.Broker.Kill();
        _servers.Broker.WaitForExit();
        _servers.StartBroker();
        // The client reconnects after a few seconds: probe until a message is stored again.
        for (int i = 0; i < 10 && (await Stored("Vib", "Vib_Temp_Measurements", 2)).Count < 2; i++)
            Publish("Vib_Temp_Measurements", "{\"temp\": 41}");

        // Non-JSON hello is expected to be dropped; the pause lets any extra document arrive
        // before Single checks for exactly one.
        Publish("Energy_Monitoring", "hello");
        Publish("Energy_Monitoring", "{\"power\": 3}");
        await Stored("Energy", "Energy_Monitoring", 1);
        await Task.Delay(500);
        Assert.Equal(3, (await All("Energy", "Energy_Monitoring")).Single()["power"]);
    }

    [Fact(Timeout = 30000)]
    public async Task SubscribeToTopicReturnsTheFirstMessagesKeys()
    {
        // Retained with -r, so the later subscription receives it; expected are the first
        // message's keys, or null for non-JSON.
        Publish("t1", "{\"a\": 1, \"b\": 2}", "-r");
        Assert.Equal(new[] { "a", "b" }, await _servers.Mqtt.SubscribeToTopic("t1"));
        Publish("t2", "hello", "-r");
        Assert.Null(await _servers.Mqtt.SubscribeToTopic("t2"));
    }

    [Fact]
    public async Task Users()
    {
        // Insert gives ann an ObjectId, which UpdateUser and GetUserAsync below then look up.
        var ann = new User { Username = "ann", Password = "pw" };
        Assert.True(_db.CreateDatabase(DBService.middlewareDb, "users", ann));
        _db.CreateDatabase(DBService.middlewareDb, "users", new User { Username = "bob", Password = "pw" });
        ann.Password = "new";
        Assert.True(_db.UpdateUser(ann));

        Assert.Equal("bob", (await _db.GetDocument(DBService.middlewareDb, "users", "Password", "pw")).Single().Username);
        var query = new BsonDocument("Username", new BsonDocument("$in", new BsonArray { "ann", "bob" }));
        Assert.Equal(2, (await _db.GetDocument(DBService.middlewareDb, "users", query)).Count);
        Assert.Equal("ann", (await _db.GetUserAsync(ann.Id.ToString())).Username);
        // A fresh id matches no user, so SingleAsync throws.
        await Assert.ThrowsAnyAsync<Exception>(() => _db.GetUserAsync(ObjectId.GenerateNewId().ToString()));
        Assert.Equal(ann.Id, (await _db.GetUserAsync("ann", "new"))!.Id);
        Assert.Null(await _db.GetUserAsync("ann", "pw"));
    }

    [Fact]
    public async Task Companies()
    {
        var acme = new Company { Name = "Acme", Prefix = "AC" };
        Assert.True(await _db.AddCompanyAsync(acme));
        await _db.AddCompanyAsync(new Company { Name = "Beta", Prefix = "BE" });
        Assert.True(_db.IsClientExist("Acme"));
        Assert.True(_db.IsClientExist("Acme", "AC"));
        Assert.False(_db.IsClientExist("Acme", "BE"));
        Assert.False(_db.IsClientExist("Nobody"));

        acme.Users.Add(new User { Username = "ann" });
        // A null configId falls back to acme.Id, set when it was inserted; a random id matches
        // nothing.
        Assert.True(await _db.UpdateCompanyUsersAsync(null, acme));
        Assert.False(await _db.UpdateCompanyUsersAsync(ObjectId.GenerateNewId(), acme));
        var companies = await All(DBService.middlewareDb, "companies");
        Assert.Equal("ann", companies.Single(c => c["Name"] == "Acme")["Users"][0]["Username"]);
        Assert.Empty(companies.Single(c => c["Name"] == "Beta")["Users"].AsBsonArray);
    }

    [Fact]
    public async Task MessagesByTimeFrameAndMetrics()
    {
        // Two hours old by its ObjectId, so the one-minute window around now leaves it out of
        // every result.
        var early = new BsonDocument { { "_id", ObjectId.GenerateNewId(DateTime.UtcNow.AddHours(-2)) }, { "state", "on" }, { "power", 100 } };
        await _db.InsertMQTTToDatabase("M", "M_t", early);
        foreach (var json in new[] { "{state: 'on', power: 1}", "{state: 'off', power: 2.0}", "{state: 'on', power: 6}", "{note: 'x'}" })
            await _db.InsertMQTTToDatabase("M", "M_t", BsonDocument.Parse(json));
        string from = DateTime.UtcNow.AddMinutes(-1).ToString("o"), to = DateTime.UtcNow.AddMinutes(1).ToString("o");

        // Four documents fall in the window, including the one without power, which keeps only
        // _id.
        var messages = await _db.GetDocument("M", "M_t", "power", from, to);
        Assert.Equal(4, messages.Count);
        Assert.All(messages, m => Assert.DoesNotContain("state", m.Names));
        Assert.Equal(new Dictionary<string, int> { { "on", 2 }, { "off", 1 } }, await _db.GetMetricsAsync("M", "M_t", "state", from, to));
        // Only numeric powers 1, 2.0 and 6 count: average 9 / 3 = 3.
        var stats = new Dictionary<string, double> { { "count", 3 }, { "min", 1 }, { "max", 6 }, { "average", 3 } };
        Assert.Equal(stats, await _db.GetMetricsStatsAsync("M", "M_t", "power", from, to));
    }

    [Fact]
    public async Task DocumentsAndDatabases()
    {
        var first = new BsonDocument("n", 1);
        // The insert gives first its _id, used by both deletes; the second finds nothing and
        // returns false.
        Assert.True(await _db.InsertDocument("Docs", "items", first));
        Assert.True(_db.AddToCollection("Docs", "items", new BsonDocument("n", 2)));
        Assert.True(await _db.DeleteDocuments(new List<ObjectId> { first["_id"].AsObjectId }, "Docs", "items"));
        Assert.False(await _db.DeleteDocuments(new List<ObjectId> { first["_id"].AsObjectId }, "Docs", "items"));
        Assert.Equal(2, (await All("Docs", "items")).Single()["n"]);

        Assert.True(_db.IsDatabaseExist("Docs"));
        Assert.False(_db.IsDatabaseExist("Nothing"));
        Assert.Equal("items", _db.GetCollections("Docs").Single()["name"]);
        Assert.Contains(_db.RefreshDatabases(), d => d["name"] == "Docs");
        Assert.Contains(await _db.GetDatabasesAsync(), d => d["name"] == "Docs");
    }
}

// Stand-in for a MongoDB server: keeps databases in memory and answers MongoDB.Driver over the wire
// protocol, with only the commands that DBService makes the driver send.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

public static class MongoStub
{
    private static readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> _dbs = new();

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? int.Parse(args[0]) : 27017).Wait();
    }

    public static async Task Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    private static async Task Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                await stream.ReadExactlyAsync(body);
                bool query = BitConverter.ToInt32(header, 12) == 2004;
                byte[] reply;
                lock (_dbs) reply = Run(query ? Query(body) : Message(body)).ToBson();
                // OP_REPLY: flags, cursor id, start and numberReturned 1; OP_MSG: flagBits and a kind-0 section.
                var prefix = new byte[query ? 20 : 5];
                if (query) prefix[16] = 1;
                var message = new MemoryStream();
                var writer = new BinaryWriter(message);
                foreach (var field in new[] { 16 + prefix.Length + reply.Length, 0, BitConverter.ToInt32(header, 4), query ? 1 : 2013 }) writer.Write(field);
                writer.Write(prefix);
                writer.Write(reply);
                await stream.WriteAsync(message.ToArray());
            }
        }
        catch (IOException) { } // the driver closed the connection
    }

    // OP_QUERY: flags, collection name, skip, return count, then the command.
    private static BsonDocument Query(byte[] body) => ReadDocument(body, Array.IndexOf(body, (byte)0, 4) + 9);

    // OP_MSG: flagBits, then sections: a kind-0 command, and kind-1 named sequences of its documents.
    private static BsonDocument Message(byte[] body)
    {
        var command = new BsonDocument();
        var sequences = new BsonDocument();
        for (int p = 4; p < body.Length; p += 1 + BitConverter.ToInt32(body, p + 1))
        {
            if (body[p] == 0)
            {
                command = ReadDocument(body, p + 1);
                continue;
            }
            int end = p + 1 + BitConverter.ToInt32(body, p + 1), d = Array.IndexOf(body, (byte)0, p + 5) + 1;
            var documents = new BsonArray();
            for (int at = d; at < end; at += BitConverter.ToInt32(body, at)) documents.Add(ReadDocument(body, at));
            sequences[Encoding.UTF8.GetString(body, p + 5, d - p - 6)] = documents;
        }
        return command.Merge(sequences);
    }

    private static BsonDocument ReadDocument(byte[] body, int at) => BsonSerializer.Deserialize<BsonDocument>(body[at..(at + BitConverter.ToInt32(body, at))]);

    private static BsonDocument Run(BsonDocument command)
    {
        var name = command.GetElement(0).Name;
        try
        {
            // listDatabases gives only names, where mongod also reports sizes and totalSize;
            // delete removes every match whatever its limit, where mongod removes one when limit
            // is 1.
            return name switch
            {
                "isMaster" or "ismaster" or "hello" => new BsonDocument { { "ismaster", true }, { "helloOk", true }, { "maxWireVersion", 21 }, { "minWireVersion", 0 },
                    { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 }, { "ok", 1 } },
                "getLastError" or "ping" or "endSessions" => new BsonDocument("ok", 1),
                "listDatabases" => new BsonDocument { { "databases", new BsonArray(_dbs.Keys.Select(d => new BsonDocument("name", d))) }, { "ok", 1 } },
                "listCollections" => Cursor(command["$db"] + ".$cmd.listCollections",
                    (_dbs.GetValueOrDefault(command["$db"].AsString) ?? new()).Keys.Select(c => new BsonDocument { { "name", c }, { "type", "collection" } })),
                "insert" => Insert(Collection(command, true), command["documents"].AsBsonArray),
                "find" => Find(command),
                "update" => Written(command["updates"].AsBsonArray.Count(u => Update(Collection(command), u.AsBsonDocument))),
                "delete" => Written(command["deletes"].AsBsonArray.Sum(d => Collection(command).RemoveAll(doc => Matches(doc, d["q"].AsBsonDocument)))),
                _ => throw new NotSupportedException("no such command: " + name)
            };
        }
        catch (Exception e)
        {
            return new BsonDocument { { "ok", 0 }, { "errmsg", e.Message } };
        }
    }

    private static BsonDocument Insert(List<BsonDocument> collection, BsonArray documents)
    {
        collection.AddRange(documents.Select(d => d.AsBsonDocument));
        return Written(documents.Count);
    }

    /// <summary>
    /// nModified always equals n here, while mongod counts only documents whose values actually
    /// changed.
    /// </summary>
    private static BsonDocument Written(int n) => new BsonDocument { { "n", n }, { "nModified", n }, { "ok", 1 } };

    // A collection of the command's database; only a write creates it.
    private static List<BsonDocument> Collection(BsonDocument command, bool create = false)
    {
        string db = command["$db"].AsString, name = command[0].AsString;
        if (_dbs.TryGetValue(db, out var collections) && collections.TryGetValue(name, out var documents)) return documents;
        if (!create) return new List<BsonDocument>();
        if (collections == null) _dbs[db] = collections = new();
        return collections[name] = new List<BsonDocument>();
    }

    private static BsonDocument Find(BsonDocument command)
    {
        // Sort, skip and batchSize are ignored, unlike mongod; every match comes back in the first
        // batch with cursor id 0, so no getMore follows.
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        var found = Collection(command).Where(d => Matches(d, filter));
        var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
        if (limit > 0) found = found.Take(limit);
        if (command.TryGetValue("projection", out var projection))
        {
            // Inclusion only: the named fields, and _id unless it is set to 0.
            found = found.Select(d => new BsonDocument(d.Where(e => projection.AsBsonDocument.GetValue(e.Name, e.Name == "_id" ? 1 : 0).ToBoolean())));
        }
        return Cursor(command["$db"] + "." + command[0], found);
    }

    // Changes the first document that matches; a replacement keeps only the _id, $set the other fields.
    private static bool Update(List<BsonDocument> documents, BsonDocument update)
    {
        // The multi and upsert flags are ignored, unlike mongod: a miss inserts nothing.
        var document = documents.FirstOrDefault(d => Matches(d, update["q"].AsBsonDocument));
        if (document == null) return false;
        var change = update["u"].AsBsonDocument;
        var id = document["_id"];
        if (!change.Contains("$set")) document.Clear();
        document.Set("_id", id).Merge(change.GetValue("$set", change).AsBsonDocument, true);
        return true;
    }

    private static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> documents)
    {
        var cursor = new BsonDocument { { "id", 0L }, { "ns", ns }, { "firstBatch", new BsonArray(documents) } };
        return new BsonDocument { { "cursor", cursor }, { "ok", 1 } };
    }

    // Equality, or $gte, $lte and $in, on every field of the filter.
    private static bool Matches(BsonDocument document, BsonDocument filter)
    {
        // A filter field the document lacks never matches here, whereas mongod lets a null
        // equality match a missing field.
        return filter.All(f => document.TryGetValue(f.Name, out var value) && (f.Value is BsonDocument operators && operators.Names.All(n => n.StartsWith('$'))
            ? operators.All(o => o.Name switch
            {
                "$gte" => value.CompareTo(o.Value) >= 0,
                "$lte" => value.CompareTo(o.Value) <= 0,
                "$in" => o.Value.AsBsonArray.Any(v => v.CompareTo(value) == 0),
                _ => throw new NotSupportedException("unknown operator " + o.Name)
            })
            : value.CompareTo(f.Value) == 0));
    }
}

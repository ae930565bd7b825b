using HiveMQtt.MQTT5.Types;
using HiveMQtt.Client.Options;
using HiveMQtt.Client;
using HiveMQtt.Client.Events;
using HiveMQtt.Client.Results;
using aria_iot_middleware.Services.MongoServices;
using MongoDB.Bson;
using Newtonsoft.Json;

public class MQTTClient
{
    private readonly HiveMQClientOptions _options;
    private readonly DBService _dBService;

    public HiveMQClient client;
    


    public MQTTClient() 
    {
        _options = new HiveMQClientOptions{
            Host = aria_iot_middleware.Model.MQTT.brokerUrl,
            Port = aria_iot_middleware.Model.MQTT.port,
            Password = aria_iot_middleware.Model.MQTT.password,
            UserName = aria_iot_middleware.Model.MQTT.username,
            AutomaticReconnect = true,
            KeepAlive = 60,
            PreferIPv6 = false 
        };
        
        client = new HiveMQClient(_options);
        _dBService = new DBService();
    }

    public async Task<List<string>> SubscribeToTopic(string topic)
    {
        var _keys = new List<string>();
        try
        {
            await client.SubscribeAsync(topic);
            EventHandler<OnMessageReceivedEventArgs>? handler = null;
            // The handler removes itself after the first message, so only one payload's keys are
            // ever captured.
            handler = async (s, e) =>
            {
                var payload = System.Text.Encoding.UTF8.GetString(e.PublishMessage.Payload);
                var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);

                var keys = jsonObject?.Keys.ToList();

                if (keys != null && keys.Any())
                {
                    _keys = keys;
                }
                else
                {
                    Console.WriteLine("No keys found in the payload.");
                }

                client.OnMessageReceived -= handler;
            };
            client.OnMessageReceived += handler;
            // This returns before any message arrives, so the caller gets the list as it was at
            // this point, normally empty.
            return _keys;
        }
        catch (Exception e)
        {
            Console.WriteLine("Exception: {0}", e.Message);
            return null;
        }
    }

    

    // Function to handle the event
    void AfterConnectHandler(object? sender, AfterConnectEventArgs eventArgs)
    {
        
        List<TopicFilter> topics = new()
        {
            new TopicFilter("Vib_Temp_Measurements", QualityOfService.AtLeastOnceDelivery),
            new TopicFilter("Energy_Monitoring", QualityOfService.AtLeastOnceDelivery),
            new TopicFilter("MP_Energy_Monitoring", QualityOfService.AtLeastOnceDelivery),
        };

        if (sender is HiveMQClient client)
        {
            foreach (var topic in topics)
            {
                // Each topic is subscribed by name only, so the at-least-once quality of service
                // in the filters is not passed to the broker.
                client.SubscribeAsync(topic.Topic);
            }
        
            // This handler is attached on every AfterConnect, so each automatic reconnect adds
            // another one and a message may then be stored more than once.
            client.OnMessageReceived += async (s, e) =>
            {
                if (e.PublishMessage == null) return;
                if (e.PublishMessage.Payload == null) return;
                if (e.PublishMessage.Topic == null) return;

                var message = e.PublishMessage.PayloadAsString;
                // Round-tripping through Newtonsoft gives BsonDocument.Parse normalized JSON text;
                // a payload that is not a JSON object makes Parse throw inside this async handler.
                var stuff = JsonConvert.DeserializeObject(message);
                var jsonString = JsonConvert.SerializeObject(stuff);
                BsonDocument bsonDocument = BsonDocument.Parse(jsonString);

                // The database name is the topic text before the first underscore, so
                // "MP_Energy_Monitoring" goes to database "MP" and "Vib_Temp_Measurements" to
                // "Vib"; a topic with no underscore uses its whole name.
                var index = e.PublishMessage.Topic.IndexOf('_');
                string substringBeforeUnderscore = index >= 0 ? e.PublishMessage.Topic.Substring(0, index) : e.PublishMessage.Topic;

                // The full topic name is the collection, so each topic keeps its own collection
                // inside its prefix database.
                string collectionorTopic = e.PublishMessage.Topic;      
                _dBService.IsDatabaseExist(substringBeforeUnderscore);

                
                await _dBService.InsertMQTTToDatabase(substringBeforeUnderscore, collectionorTopic, bsonDocument);
            };
        }
        
        
    }
    public async Task ConnectAsync()
    {
        try{
            // The handler is attached before connecting so the topic subscriptions run on the
            // first connect and on every reconnect.
            client.AfterConnect += AfterConnectHandler;
            ConnectResult connectResult = await client.ConnectAsync().ConfigureAwait(true);
        }catch(Exception e){
            Console.WriteLine("Connection failed: {0}", e.Message);    
        }    
    }
}

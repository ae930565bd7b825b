/*
 * Connects to an MQTT broker with settings read from aria_iot_middleware.Model.MQTT and stores the
 * JSON messages it receives in a database through DBService. ConnectAsync attaches two handlers
 * before connecting: one subscribes to three fixed topics after each connect, and the other writes
 * each message to a database named by the topic's prefix. SubscribeToTopic is separate: it waits
 * for one message and returns that message's top-level JSON keys.
 */
using HiveMQtt.MQTT5.Types;
using HiveMQtt.Client.Options;
using HiveMQtt.Client;
using HiveMQtt.Client.Events;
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
        // AutomaticReconnect makes the client raise AfterConnect again after each reconnect, so
        // the subscriptions are set up once more.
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
            // RunContinuationsAsynchronously keeps the code after the await from running inline on
            // the thread that raises the client's event.
            var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<OnMessageReceivedEventArgs>? handler = null;
            // The handler removes itself, so the first message raised after it is attached
            // completes the task, whatever its topic.
            handler = (s, e) =>
            {
                client.OnMessageReceived -= handler;
                received.TrySetResult(e.PublishMessage.Payload!);
            };
            client.OnMessageReceived += handler;
            // The handler is attached before subscribing, so a message that arrives as soon as the
            // subscription starts is not missed.
            await client.SubscribeAsync(topic);

            var payload = System.Text.Encoding.UTF8.GetString(await received.Task);
            // For example, the payload {"temp":21,"vib":0.3} gives the keys ["temp","vib"].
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
            return _keys;
        }
        catch (Exception e)
        {
            Console.WriteLine("Exception: {0}", e.Message);
            // On failure the method returns null; when no keys are found it returns an empty list.
            return null;
        }
    }

    

    // Function to handle the event
    async void AfterConnectHandler(object? sender, AfterConnectEventArgs eventArgs)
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
                // Each topic is subscribed in its own try, so one failure does not stop the
                // remaining topics.
                try { await client.SubscribeAsync(topic.Topic, topic.QoS); }
                catch (Exception e) { Console.WriteLine("Subscribe failed: {0}", e.Message); }
            }
        }
    }

    // Stores each message; attached once, as the subscriptions are renewed on every reconnect.
    async void StoreMessageHandler(object? s, OnMessageReceivedEventArgs e)
    {
        try
        {
            if (e.PublishMessage == null) return;
            if (e.PublishMessage.Payload == null) return;
            if (e.PublishMessage.Topic == null) return;

            var message = e.PublishMessage.PayloadAsString;
            // Round-tripping through Newtonsoft gives BsonDocument.Parse normalized JSON text;
            // a payload that is not a JSON object throws and is skipped below.
            var json = JsonConvert.DeserializeObject(message);
            var jsonString = JsonConvert.SerializeObject(json);
            BsonDocument bsonDocument = BsonDocument.Parse(jsonString);

            // For example, "Energy_Monitoring" gives database "Energy" and "MP_Energy_Monitoring"
            // gives "MP"; a topic with no underscore is used whole.
            var index = e.PublishMessage.Topic.IndexOf('_');
            string substringBeforeUnderscore = index >= 0 ? e.PublishMessage.Topic.Substring(0, index) : e.PublishMessage.Topic;

            string collectionOrTopic = e.PublishMessage.Topic;      
            _dBService.IsDatabaseExist(substringBeforeUnderscore);

            
            await _dBService.InsertMQTTToDatabase(substringBeforeUnderscore, collectionOrTopic, bsonDocument);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Exception: {0}", ex.Message);
        }
    }
    public async Task ConnectAsync()
    {
        try{
            // The handlers are attached before connecting so that the first AfterConnect already
            // subscribes.
            client.AfterConnect += AfterConnectHandler;
            client.OnMessageReceived += StoreMessageHandler;
            await client.ConnectAsync();
        }catch(Exception e){
            // A failed connect is only logged; this method does not retry it.
            Console.WriteLine("Connection failed: {0}", e.Message);    
        }    
    }
}

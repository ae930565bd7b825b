namespace aria_iot_middleware.Model
{
    // Broker settings read by MQTTClient; the defaults point at a broker on this machine.
    public static class MQTT
    {
        public static string brokerUrl = "localhost";
        public static int port = 1883;
        public static string? username;
        public static string? password;
    }
}

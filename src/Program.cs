using System;
using HiveMQtt.MQTT5.Types;
using HiveMQtt.Client.Options;
using HiveMQtt.Client;
using HiveMQtt.Client.Events;
using HiveMQtt.Client.Results;
using Newtonsoft.Json.Linq;

class Program
{ 
    static void Main(string[] args)
    {   
        // Create a builder for the web application
        var builder = WebApplication.CreateBuilder(args);
        // Register controllers to the container
        builder.Services.AddControllers();
        builder.Services.AddSingleton<MQTTClient>();
        // Add services to the container
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        // Build the web application instance
        var app = builder.Build();

        // Configure the HTTP request pipeline
        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        // Create  a MQTT client in another thread to avoid blocking the main thread
        MQTTClient mqttClient = new MQTTClient();

        // The connection runs on its own thread so app.Run can start the web host without waiting
        // on the broker; a failed connect is only logged.
        Thread thread = new Thread(async () =>
        {
            await mqttClient.ConnectAsync();
        });
        thread.Start();

        // Enable HTTPS redirection
        app.UseHttpsRedirection();
        app.UseWebSockets();

        // Configure routing and authorization
        app.UseRouting();
        app.UseAuthorization();
        app.MapControllers();
        app.Run();
    }
}

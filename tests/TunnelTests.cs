/*
 * Checks that starting the app in Development registers its tunnel with a hotel server on
 * localhost:5119. An HttpListener takes that port, and the test waits up to thirty seconds for one
 * registration request. The passcode from Runtime/Config.json, lowercased and trimmed, must appear
 * both in the query string and as authToken in the body.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace UsbEncoderBridgeAPI.Tests;

public class TunnelTests
{
    [Fact]
    public async Task StartRegistersTunnelUrlWithPasscodeAtHotelServer()
    {
        using var hotelServer = new HttpListener();
        hotelServer.Prefixes.Add("http://localhost:5119/");
        hotelServer.Start();
        using var factory = new WebApplicationFactory<Program>()
            .WithWebHostBuilder(builder => builder.UseEnvironment("Development"));
        // Creating a client starts the host, which sends the registration; the client itself goes
        // unused.
        factory.CreateClient();

        var registration = await hotelServer.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
        string body = await new StreamReader(registration.Request.InputStream).ReadToEndAsync();
        registration.Response.Close();

        var config = JsonSerializer.Deserialize<TunnelEntry>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Runtime", "Config.json")));
        string passcode = config.Passcode.ToLower().Trim();
        Assert.Equal("/StandaloneAPI/RegisterTunnel/", registration.Request.Url.AbsolutePath);
        Assert.Equal(passcode, registration.Request.QueryString["passcode"]);
        using var payload = JsonDocument.Parse(body);
        Assert.Equal("http://localhost:5050", payload.RootElement.GetProperty("pcName").GetString());
        Assert.Equal(passcode, payload.RootElement.GetProperty("authToken").GetString());
    }
}

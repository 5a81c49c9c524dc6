/*
 * Runs OpenAiService end to end against the StubServer listener on a loopback port, reached
 * through OPENAI_BASE_URL. Each test's constructor starts the stub and sets that variable before
 * the test builds a service, and Dispose closes the listener. The tests cover conversation
 * chaining and reset, accepting a padded key and refusing a wrong one, and rejecting blank keys
 * and notes.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace InvisibleNotesDemo.Tests;

/// <summary>
/// Runs OpenAiService against the stand-in of stubs/, started here on a free loopback port.
/// </summary>
public sealed class OpenAiServiceTests : IDisposable
{
    private const string StubKey = "stub-key";
    private readonly HttpListener _stub;

    public OpenAiServiceTests()
    {
        // Port 0 lets the system pick a free port, and the probe is stopped so the stub can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _stub = StubServer.Start($"http://127.0.0.1:{port}/", StubKey);
        // The stub answers at v1/responses under its address, so the base URL ends in /v1.
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", $"http://127.0.0.1:{port}/v1");
    }

    public void Dispose()
    {
        _stub.Close();
    }

    [Fact]
    public async Task AskChainsNotesUntilTheConversationIsReset()
    {
        using var service = new OpenAiService(StubKey);

        var first = await service.AskAsync("Prima nota");
        var second = await service.AskAsync("Seconda nota");
        service.ResetConversation();
        var third = await service.AskAsync("Terza nota");

        Assert.Contains("Prima nota", first);
        Assert.DoesNotContain("segue", first);
        Assert.Contains("Seconda nota", second);
        // The stub appends "[segue id]" only when previous_response_id is sent, so this shows the
        // second note chained to the first reply; the third shows that the reset cleared the link.
        Assert.Contains("[segue resp_", second);
        Assert.DoesNotContain("segue", third);
    }

    [Fact]
    public async Task ConnectionTestAcceptsTheKeyAndRefusesAnother()
    {
        await OpenAiService.TestConnectionAsync(" " + StubKey + "\n");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => OpenAiService.TestConnectionAsync("sk-altra"));
        Assert.StartsWith("La chiave API non è valida.", error.Message);
    }

    [Fact]
    public async Task BlankKeyAndBlankNoteAreRefused()
    {
        var keyError = Assert.Throws<InvalidOperationException>(() => new OpenAiService("  "));
        Assert.Equal("Chiave API non configurata.", keyError.Message);

        using var service = new OpenAiService(StubKey);
        var noteError = await Assert.ThrowsAsync<ArgumentException>(() => service.AskAsync(" \n"));
        Assert.StartsWith("Scrivi qualcosa prima di inviare.", noteError.Message);
    }
}

/*
 * Drives the card routes over HTTP through an in-memory host and checks each result by reading
 * card.txt directly. Each test lays a blank card and posts JSON through Post, which fails on any
 * non-success status and reads an integer answer. The test then compares that answer, or the
 * card's text as hex of expected ASCII fields.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace UsbEncoderBridgeAPI.Tests;

/// <summary>
/// The four card routes, through the program's own Main and the encoder stand-in. The card is the
/// file card.txt in the working directory; one card, so these tests run one at a time.
/// </summary>
public class CardRouteTests : IClassFixture<WebApplicationFactory<Program>>, IDisposable
{
    /// <summary>
    /// Seventy-four zero characters; erasing is expected to leave exactly this on the card.
    /// </summary>
    private static readonly string Blank = new('0', 74);
    private readonly HttpClient client;

    public CardRouteTests(WebApplicationFactory<Program> factory)
    {
        client = factory.CreateClient();
    }

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so no card carries over
    /// between tests.
    /// </summary>
    public void Dispose() => File.Delete("card.txt");

    /// <summary>
    /// The trailing newline is removed again by Trim in Card, so comparisons ignore it.
    /// </summary>
    private static void LayCard(string data) => File.WriteAllText("card.txt", data + "\n");

    private static string Card() => File.ReadAllText("card.txt").Trim();

    /// <summary>
    /// Uppercase hex of the ASCII bytes, e.g. "0101" becomes "30313031".
    /// </summary>
    private static string Hex(string ascii) => Convert.ToHexString(Encoding.ASCII.GetBytes(ascii));

    private async Task<int> Post(string route, object body)
    {
        var response = await client.PostAsJsonAsync(route, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<int>();
    }

    private Task<int> WriteCard(string room, string checkOut = "2026-12-15T11:00:00") =>
        Post("/api/writecard", new { RoomNumber = room, checkIn = "2026-12-13T14:00:00", checkOut });

    private Task<int> Verify(int hotelId, string room) =>
        Post("/api/verifycard", new { hotelId, RoomNumber = room });

    [Fact]
    public async Task AssignWithEmptyRoomAnswersMinusOne()
    {
        Assert.Equal(-1, await Post("/api/assignroomtocardunsafe", new { RoomNumber = "" }));
    }

    [Fact]
    public async Task WriteCardWritesGuestCardWithPaddedLockNumberAndDates()
    {
        LayCard(Blank);

        Assert.Equal(0, await WriteCard("101"));

        // Dates are expected as yyMMddHHmm: 2026-12-13T14:00 gives "2612131400" and checkout gives
        // "2612151100". Room "101" is padded to "0101" and followed by "0000".
        Assert.Contains(Hex("2612131400" + "2612151100" + "01010000"), Card());
    }

    [Fact]
    public async Task AssignWritesRoomWithZeroDates()
    {
        LayCard(Blank);

        Assert.Equal(0, await Post("/api/assignroomtocardunsafe", new { RoomNumber = "7" }));

        // With no dates given, twenty zeros come before the room, and "7" pads to "0007".
        Assert.Contains(Hex("00000000000000000000" + "00070000"), Card());
    }

    [Fact]
    public async Task VerifyAnswersZeroForGuestCardOfThatRoom()
    {
        LayCard(Blank);
        await WriteCard("101");

        Assert.Equal(0, await Verify(1, "101"));
    }

    [Fact]
    public async Task EraseBlanksCardSoVerifyAnswersThree()
    {
        LayCard(Blank);
        await WriteCard("101");

        var response = await client.PostAsync("/api/carderase", null);

        response.EnsureSuccessStatusCode();
        Assert.Equal(Blank, Card());
        Assert.Equal(3, await Verify(1, "101"));
    }

    [Fact]
    public async Task WriteCardRefusesAnotherRoomAndRewritesSameRoom()
    {
        LayCard(Blank);
        await WriteCard("101");
        string written = Card();

        // Room 102 on a card holding room 101 answers 2 and leaves the card unchanged, while room
        // 101 may be rewritten with a later checkout.
        Assert.Equal(2, await WriteCard("102"));
        Assert.Equal(written, Card());

        Assert.Equal(0, await WriteCard("101", "2026-12-16T11:00:00"));
        Assert.Contains(Hex("2612161100" + "01010000"), Card());
    }

    [Fact]
    public async Task VerifyRejectsAnotherRoomAnotherHotelAndBlankCard()
    {
        LayCard(Blank);
        await WriteCard("101");

        Assert.Equal(2, await Verify(1, "102"));
        Assert.Equal(3, await Verify(2, "101"));

        LayCard(Blank);
        Assert.Equal(3, await Verify(1, "101"));

        await WriteCard("10123");
        // A room that is only a prefix of the written one still answers 2.
        Assert.Equal(2, await Verify(1, "1012"));
    }
}

/*
 * Hosts a small HTTP API on port 5050 whose endpoints drive a USB card encoder through
 * ProUsbHelper. It then reads Runtime/Config.json and, once the host has started, opens a public
 * tunnel to that port through HelperFunctions.StartNgrokAsync. The verify and erase endpoints each
 * open the encoder, read the card into a buffer and convert it to a string. Both release the
 * encoder in a finally block, so every call between initializeUSB and CloseUSB uses the same
 * encoder index. HelperFunctions.Initialize runs before the tunnel starts because the server
 * notification builds its address from the stored environment.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Serialization;
using UsbEncoderBridgeAPI.Helper;
using static UsbEncoderBridgeAPI.Helper.ProUsbHelper;



public class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Binding on all interfaces lets other processes and machines reach the API, and the same
        // port number is handed to the tunnel below.
        builder.WebHost.UseUrls("http://0.0.0.0:5050");
        builder.Services.AddControllers();
		builder.Logging.ClearProviders();
		// Only error-level framework logging remains, so the endpoints' status lines go straight
		// to the console.
		builder.Logging.SetMinimumLevel(LogLevel.Error);
		var app = builder.Build();
        HelperFunctions.Initialize(app.Environment);
        

        
		// The endpoint returns whatever WriteGuestCard returns as the response body and checks
		// nothing in the request itself.
		app.MapPost("/api/writecard", (ProUsbHelper.WriteCardRequest req) =>
        {
			return ProUsbHelper.WriteGuestCard(req.RoomNumber, req.checkIn, req.checkOut);
        });
		app.MapPost("/api/assignroomtocardunsafe", (ProUsbHelper.WriteCardRequest req) =>
		{
			// An empty or whitespace room number short-circuits with -1 before the encoder is
			// touched.
			if (string.IsNullOrWhiteSpace(req.RoomNumber))
			{
				return -1; // invalid request, you can return a custom error code
			}
			return ProUsbHelper.AssignRoomToCardUnSafe(req.RoomNumber);
		});



		app.MapPost("/api/verifycard", (ProUsbHelper.VerifyCardRequest req) =>
		{
			int hotelId = req.hotelId;
			string roomNumber = req.RoomNumber ?? "";
			// These steps left-pad the room number to four digits, so "7" becomes "0007" and "12"
			// becomes "0012". Values of four or more characters pass unchanged, and a missing room
			// number stays empty.
			if (roomNumber.Length == 1)
			{
				roomNumber = "000" + roomNumber;
			}
			if (roomNumber.Length == 2)
			{
				roomNumber = "00" + roomNumber;
			}
			if (roomNumber.Length == 3)
			{
				roomNumber = "0" + roomNumber;
			}

			// The same fixed index has to reach initializeUSB, ReadCard and CloseUSB.
			byte encoderId = 1;

			int ret = ProUsbHelper.initializeUSB(encoderId);
			// This path returns the encoder's code before the try block starts, so CloseUSB is not
			// called on it.
			if (ret != (int)ProUsbHelper.RetVal.RET_SUCCEED)
			{
				Console.WriteLine($"initializeUSB failed: {ret}");
				return ret;
			}

			try
			{
				byte[] buf = new byte[1024];
				// ReadCard fills a 1024-byte buffer, which is read only up to its first null byte
				// below.
				ret = ProUsbHelper.ReadCard(encoderId, buf);
				if (ret != (int)ProUsbHelper.RetVal.RET_SUCCEED)
				{
					Console.WriteLine($"ReadCard failed: {ret}");
					return ret;
				}


				// get card data string
				string cardData = ProUsbHelper.BytesToNullTerminatedString(buf);
				Console.WriteLine($"raw card data: {cardData}");

				// get card type
				StringBuilder cardType = new StringBuilder(16);
				ProUsbHelper.GetCardTypeByCardDataStr(cardData, cardType);
				Console.WriteLine($"card type: {cardType}");

				// validate room number 
				// guest lock number
				byte[] GuestLockNo = new byte[16];

				ret = ProUsbHelper.GetGuestLockNoByCardDataStr(hotelId, cardData, GuestLockNo);

				// if room number does not match reject the request
				if (ret == (int)RetVal.RET_SUCCEED)
				{
					string GuestLockNoStr = Encoding.ASCII.GetString(GuestLockNo).TrimEnd('\0');
					// The expected value is the padded room right-filled with zeros to eight
					// characters, so "0012" must match "00120000".
					if (GuestLockNoStr != roomNumber.PadRight(8, '0'))
					{
						Console.WriteLine($"Configured Room Number On The Detected RFID Card is not {roomNumber}");
						// The endpoint returns 2 for a room mismatch, 3 when no guest lock number
						// could be read, and 0 at the end when the room matched.
						return 2;
					}
					Console.WriteLine($"Guest LockNo: {GuestLockNoStr}");
				}
				// return invalid room number if other return value
				else
				{
					Console.WriteLine("ProUsb Encoder Detected, RFID Card With Valid Card Data String Not Detected");
					return 3;
				}
				// if ok get checkout datetime and send back
				StringBuilder checkOutDateTime = new StringBuilder(16);
				// The checkout time is only logged; the response stays 0 whether or not it parses.
				ret = ProUsbHelper.GetGuestETimeByCardDataStr(hotelId, cardData, checkOutDateTime);

				if (ret == (int)RetVal.RET_SUCCEED)
				{
					string edateStr = checkOutDateTime.ToString().Trim('\0');
					Console.WriteLine($"EDate string: {edateStr}");

					if (ProUsbHelper.TryParseProUsbTime(edateStr, out DateTime parsedCheckout))
					{
						Console.WriteLine($"Checkout datetime: {parsedCheckout.ToString("u")}"); // universal sortable
					}
					else
					{
						Console.WriteLine("EDate present but invalid/unparseable.");
					}
				}
				else
				{

					Console.WriteLine($"GetGuestETimeByCardDataStr returned: {ret} (no checkout info or not guest card)");

				}


			}
			finally
			{
				// The encoder is released on every path once initialization succeeded, including
				// the early returns inside try.
				ProUsbHelper.CloseUSB(encoderId);
			}
			return 0;
		});



		//basic API Method to erase card data 
		app.MapPost("/api/carderase", () =>
		{
			// Choose encoder index (0 or 1)
			byte encoderId = 1;

			// Erasing uses a fixed hotel id and never reads a value from the request.
			int hotelId = 1;

			// Initialize encoder/device
			int retVal = ProUsbHelper.initializeUSB(encoderId);
			if (retVal != (int)ProUsbHelper.RetVal.RET_SUCCEED)
			{
				Console.WriteLine($"initializeUSB failed: {retVal}");
				// This lambda returns no value, so callers get the same response on every outcome;
				// the result appears only on the console.
				return;
			}
			Console.WriteLine("USB initialized.");
			try
			{

				// Read card
				byte[] readBuf = new byte[1024];
				retVal = ProUsbHelper.ReadCard(encoderId, readBuf);
				if (retVal != (int)ProUsbHelper.RetVal.RET_SUCCEED)
				{
					Console.WriteLine($"ReadCard failed: {retVal}");
				
					return;
				}

				// Convert byte[] to a .NET string (assuming null-terminated char data)
				string cardData = ProUsbHelper.BytesToNullTerminatedString(readBuf);
				// The string is empty when the buffer's first byte is null.
				if (string.IsNullOrEmpty(cardData))
				{
					Console.WriteLine("No card data returned.");
				
					return;
				}

				Console.WriteLine("Card data (raw):");
				Console.WriteLine(cardData);
			
				// Convert to ASCII bytes (adjust encoding if card stores other encoding)
				byte[] cardDataBytes = Encoding.ASCII.GetBytes(cardData);

				// Ensure null-termination (DLL expects C-style string)
				byte[] cardDataForDll = new byte[cardDataBytes.Length + 1];
				// The card string is copied into an array one byte longer, leaving room for the
				// terminator set on the next line.
				Array.Copy(cardDataBytes, cardDataForDll, cardDataBytes.Length);
				cardDataForDll[cardDataForDll.Length - 1] = 0; // null terminator

				// Call CardErase
				retVal = ProUsbHelper.CardErase(encoderId, hotelId, cardDataForDll);
				if (retVal == (int)ProUsbHelper.RetVal.RET_SUCCEED)
				{
					Console.WriteLine("CardErase succeeded (card erased).");
								
					ProUsbHelper.CreateBeep();
				}
				else
				{
					Console.WriteLine($"CardErase failed: {retVal}");
				
				}
			}
			finally
			{
				ProUsbHelper.CloseUSB(encoderId);
			}
		});




		// Config.json is read after the endpoints are mapped but before Run, so a missing file
		// throws here and the host never starts.
		string path = Path.Combine(AppContext.BaseDirectory, "Runtime", "Config.json");
		if (!File.Exists(path))
			throw new FileNotFoundException("Config.json not found!");

		string json = File.ReadAllText(path);
		// Properties are matched by name, and only AuthToken and Passcode are used below.
		var entry = System.Text.Json.JsonSerializer.Deserialize<TunnelEntry>(json);

		string authToken = entry.AuthToken;
		string passcode = entry.Passcode;



		// The callback runs once the server is listening, so the tunnel targets a live port;
		// StartNgrokAsync catches and logs its own errors.
		app.Lifetime.ApplicationStarted.Register(async () =>
		{
			await HelperFunctions.StartNgrokAsync(
				port: 5050,
				authToken: authToken,
				passcode: passcode
			);
		});







		try
        {
            app.Run();
        }
        catch (Exception ex)
        {
            Console.WriteLine("App crashed: " + ex.Message);
            Console.WriteLine(ex.ToString());
            // Waiting for console input after a crash keeps the error text readable.
            Console.ReadLine(); // keep window open
        }
    }
}

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using System.Runtime.InteropServices;
using System.Text;

namespace UsbEncoderBridgeAPI
{
    /// <summary>
    /// Every card operation is static and independent of the stored WebHostEnvironment. Each public
    /// operation uses device key 1 and location 1 throughout.
    /// </summary>
    public class ProUsbHelper
    {
        private const string path = @"Runtime\proRFL.dll";  // path to .dll library to use for functions implemented below
        // this ensures the .dll library is used when running the application below
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        // initializes the usb port on computer (ex. yes)
        public static extern int initializeUSB(byte d12);
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        // closes the usb port on computer (ex. no)
        public static extern void CloseUSB(byte d12);
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        // sends command for the usb encoder to read the detected card and send to computer
        public static extern int ReadCard(byte d12
            , StringBuilder buffData);
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        // sends command to the usb encoder for writing guest key card
        public static extern int GuestCard(byte d12
            , int dlsCoID        // ID of the location 1 is the dlsCoID from the config database
            , byte CardNo        // number 1-255 of the card being written put 1 for this demo app
            , byte dai           // number 1-255 of the Mobile Key Clerk
            , byte LLock         // number 1-255 uses this LLock To make Card For little Locks
            , byte pdoors        // number 1-255 makes card for doors listed in hotelconfiguration table
            , byte[] BDate       // byte array containing the checkin date in this format  yyMMddhhmm
            , byte[] EDate       // byte array containing the checkout date in this format yyMMddhhmm
            , byte[] LockNo      // byte array containing the room number
            , StringBuilder cardHexStr); // is the return value is 0 you need this value via textbox to CardErase() func below
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetCardTypeByCardDataStr(       // used by all get function no need to do much with this
            [MarshalAs(UnmanagedType.LPStr)] string cardHexStr, // this will be the cardHex string from above
            StringBuilder cardType);  // use to make sure you are using the correct card returns 14 for guest card
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        // similar to above except this time you get the LLock for the guest card it should be on there
        public static extern int GetGuestLockNoByCardDataStr(
            int dlsCoID
            , [MarshalAs(UnmanagedType.LPStr)] string cardHexStr
            , byte[] lockNo);
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetGuestETimeByCardDataStr(
            int dlsCoID
            , [MarshalAs(UnmanagedType.LPStr)] string cardHexStr
            , StringBuilder eTime);
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int ReadCard(byte d12, [Out] byte[] buffData);


        // this is basically a reset it erases what is written on the card so if there are bugs use this to clear the card before trying to write again to it
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int CardErase(byte d12   // usb is detected
            , int dlsCoID              // Database ID
            , byte[] cardHexStr);      // card hexString this is the card data returned from the initial ReadCard function that should be this string 00034e08319D000101033206090911110A1E0000000000401713000000000000000000000001010F48272FFFFFF02C02F40A6176000004280003E8BD0D0A
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        // beeb dub dub dub duub make the usb encoder beep to confirm it is working sound like a whiny child
        public static extern int Buzzer(byte d12        // this is the usb detected key 1 or yes
            , byte    t);       // this is the duration of the beep
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        // get the dll version... read the word duh
        public static extern int GetDLLVersion([Out] StringBuilder bufVer);

        public IWebHostEnvironment WebHostEnvironment { get; }

        public ProUsbHelper(IWebHostEnvironment webHostEnvironment)
        {
            WebHostEnvironment = webHostEnvironment;
        }

        // ProUsb firmware format: "yyMMddhhmm" (10 ASCII chars: year, month, day, hour, minute).
        public static bool TryParseProUsbTime(string yyMMddhhmm, out DateTime dt)
        {
            dt = DateTime.MinValue;
            if (string.IsNullOrEmpty(yyMMddhhmm) || yyMMddhhmm.Length != 10) return false;

            if (!int.TryParse(yyMMddhhmm.Substring(0, 2), out int yy)) return false;
            if (!int.TryParse(yyMMddhhmm.Substring(2, 2), out int MM)) return false;
            if (!int.TryParse(yyMMddhhmm.Substring(4, 2), out int dd)) return false;
            if (!int.TryParse(yyMMddhhmm.Substring(6, 2), out int hh)) return false;
            if (!int.TryParse(yyMMddhhmm.Substring(8, 2), out int mm)) return false;

            int year = 2000 + yy;
            try
            {
                dt = new DateTime(year, MM, dd, hh, mm, 0);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public record VerifyCardRequest(
            int hotelId,    // 1
            string? RoomNumber       // "101" etc.
        );
        /// <summary>
        /// Pads the room number to four characters with leading zeros, so "101" becomes "0101".
        /// Longer numbers pass through unchanged, and a null RoomNumber throws at the first Length
        /// check. Return codes are: whatever initializeUSB returned if it failed, the ReadCard code
        /// if reading failed, 2 if the card holds a different room, 3 if no lock number could be
        /// read from the card data, and 0 otherwise.
        /// </summary>
        public static int VerifyCard(int hotelId, string RoomNumber)
        {
            {
                // Add leading zeros to a string based opon lenght of RoomNumber so always 4 charaters number
                if (RoomNumber.Length == 1)
                {
                    RoomNumber = "000" + RoomNumber;
                }
                if (RoomNumber.Length == 2)
                {
                    RoomNumber = "00" + RoomNumber;
                }
                if (RoomNumber.Length == 3)
                {
                    RoomNumber = "0" + RoomNumber;
                }
                byte usbDetectedKey = 1;  // This 1 means the USB is detected
                int rc = initializeUSB(usbDetectedKey);   // It is an RFID usb reader
                if (rc != 0)
                {
                    Console.WriteLine("initializeUSB failed: " + rc);
                    return rc;
                }

                try
                {
                    // ⚠ use StringBuilder output
                    StringBuilder rawData = new StringBuilder(2000);
                    rc = ReadCard(usbDetectedKey, rawData);
                    if (rc != 0)
                    {
                        Console.WriteLine("ReadCard failed: " + rc);
                        return rc;
                    }

                    string cardHex = rawData.ToString();
                    Console.WriteLine("raw card data: " + cardHex);

                    // Now you can parse, similar to VB functions
                    // e.g., get card type:
                    var cardTypeSb = new StringBuilder(16);
                    GetCardTypeByCardDataStr(cardHex, cardTypeSb);
                    Console.WriteLine("card type: " + cardTypeSb.ToString());

                    // Example: get guest LLock No
                    var lockNoRaw = new byte[16]; // buffer for lock number, empty so no byte of RoomNumber is left in it

                    int getResult = GetGuestLockNoByCardDataStr(hotelId, cardHex, lockNoRaw);
                    if (getResult == 0)
                    {
                        // MARSHAL the byte[] back to C#
                        string RoomNumberResult = Encoding.ASCII.GetString(lockNoRaw).TrimEnd('\0');
                        if (RoomNumberResult != RoomNumber)
                        {
                            Console.WriteLine($"Configured Room Number On The Detected RFID Card is not {RoomNumber}");
                            return 2;
                        }
                        Console.WriteLine("Guest LockNo: " + RoomNumberResult);
                    }
                    else
                    {
                        Console.WriteLine("ProUsb Encoder Detected, RFID Card With Valid Card Data String Not Detected");
                        return 3;
                    }
                    
                    // Guest eTime (checkout datetime)
                    var eTimeSb = new StringBuilder(16);
                    // The checkout time is only logged. A missing or unparseable time still lets
                    // the method return 0.
                    int timeResult = GetGuestETimeByCardDataStr(hotelId, cardHex, eTimeSb);
                    if (timeResult == 0)
                    {
                        // The native buffer can carry trailing NUL characters, which would make
                        // the length check in TryParseProUsbTime fail.
                        var edate = eTimeSb.ToString().Trim('\0');
                        Console.WriteLine("EDate string: " + edate);

                        if (TryParseProUsbTime(edate, out var checkoutDate))
                        {
                            Console.WriteLine("Checkout datetime: " + checkoutDate.ToString("u"));
                        }
                        else
                            Console.WriteLine("EDate present but invalid/unparseable.");
                    }
                    else
                    {
                        Console.WriteLine("GetGuestETimeByCardDataStr returned: " + timeResult + " (no checkout info or not guest card)");
                    }

                }
                finally
                {
                    CloseUSB(usbDetectedKey);   // It is an RFID usb reader
                }
            }
            return 0;
        }

        public record WriteCardRequest(
    string RoomNumber,      // "101" etc.
    DateTime checkIn,       // e.g., DateTime.Now
    DateTime checkOut       // e.g., checkIn.AddDays(3)
        );
        public static int WriteCard(string RoomNumber, DateTime checkIn, DateTime checkOut)
        {
            // ProUsb firmware format: yyMMddhhmm (10 ASCII chars: year, month, day, hour, minute)
            // If seconds are supplied they are ignored by the packer to keep exactly 10 bytes.
            string fmt = "yyMMddHHmm";
            string CheckIn = checkIn.ToString(fmt);    // yyMMddhhmm
            string CheckOut = checkOut.ToString(fmt); // yyMMddhhmm

            // Add leading zeros to a string based opon lenght of RoomNumber so always 4 charaters number
            if (RoomNumber.Length == 1)
            {
                RoomNumber = "000" + RoomNumber;
            }
            if (RoomNumber.Length == 2)
            {
                RoomNumber = "00" + RoomNumber;
            }
            if (RoomNumber.Length == 3)
            {
                RoomNumber = "0" + RoomNumber;
            }

            // Encode into ASCII
            byte[] BDate = Encoding.ASCII.GetBytes(CheckIn);
            byte[] EDate = Encoding.ASCII.GetBytes(CheckOut);
            // The room number is padded the same way as in VerifyCard, so the bytes written here
            // match the string VerifyCard compares against.
            byte[] LockNo = Encoding.ASCII.GetBytes(RoomNumber);

            // Capture hex output
            StringBuilder cardHex = new StringBuilder(256);  // Need to return this value saw the funcrion getlslockno needs the carHex value

            // Make sure the VB6 byte types match your C# byte[] parameters
            //If using byte, use a byte value:
            byte usbDetectedKey = 1;  // This 1 means the USB is detected
            int dlsCoID = 1;          // This 1 means the DlsCoID of the location it will be 1
            // These int settings are cast to byte in the GuestCard call, so each must stay within
            // 0-255 or it wraps silently.
            int CardNo = 1;          // Set 1; This gets store as little Lock 1 in hoteconfiguration table which gets returned by function. Add to config database or not optional
            int dai = 1;            // Add to config database values should be 0 for now and not used for this demo app can put 1 if not and not used by function
            int LLock = 1;           // This should be 1 for guest card configured through the hotel configuration you will need to add Value to config file or not optional
            int pdoors = 0;          // This should define number of doors the guest card has access to 1-255 see hoteconfiguration table

            // Need a way to Verify the card before writing to card information
            int rc = VerifyCard(1, RoomNumber);
            //It is an RFID usb reader so ignore all other returns they are general encoder errors
            if (rc == 3)
            {
                Console.WriteLine("ProUsb Encoder Detected, RFID Card Not Detected");
                return rc;
            }
            if (rc == 2)
            {
                Console.WriteLine($"Activated Room Number On The Detected RFID Card is not {RoomNumber}");
                return rc;
            }
            if (rc == 1)
            {
                Console.WriteLine("ProUsb Encoder Not Detected");
                return rc;
            }

            rc = GuestCard(
                usbDetectedKey,  // d12
                dlsCoID,         // dlsCoID (1)
                (byte)CardNo,    // CardNo (1)
                (byte)dai,       // dai (1)
                (byte)LLock,          // LLock = 1 default .LLock for guest cards is set
                (byte)pdoors,    // pdoors = 0 (Defaults)
                BDate,           // BDate from GuestBDate.ToString()
                EDate,           // EDate from GuestEDate.ToString()
                LockNo,          // LockNo from GuestRoomID.ToString()
                cardHex);        // cardHex (this receives card data)
                                 // you have to have the correct room number in bytes to use for room number

            Console.WriteLine("Result: " + rc.ToString());
            Console.WriteLine("Card Hex: " + cardHex.ToString());   // cardHex is the card string need to return this task from the function

            // The beep and the follow-up VerifyCard run only when GuestCard reports 0. The
            // follow-up's result is discarded, so the method still returns the GuestCard code.
            if (rc == 0)
            {
                CreateBeep(usbDetectedKey, rc);
                VerifyCard(1, RoomNumber);
            }
            return rc;

        }
        /// <summary>
        /// Writes the guest card straight away without reading the card first. Date and room
        /// formatting are identical to WriteCard.
        /// </summary>
        public static int WriteCardWithoutVerification(string RoomNumber, DateTime checkIn, DateTime checkOut)
        {
            // ProUsb firmware format: yyMMddhhmm (10 ASCII chars: year, month, day, hour, minute)
            // If seconds are supplied they are ignored by the packer to keep exactly 10 bytes.
            string fmt = "yyMMddHHmm";
            string CheckIn = checkIn.ToString(fmt);    // yyMMddhhmm
            string CheckOut = checkOut.ToString(fmt); // yyMMddhhmm

            // Add leading zeros to a string based opon lenght of RoomNumber so always 4 charaters number
            if (RoomNumber.Length == 1)
            {
                RoomNumber = "000" + RoomNumber;
            }
            if (RoomNumber.Length == 2)
            {
                RoomNumber = "00" + RoomNumber;
            }
            if (RoomNumber.Length == 3)
            {
                RoomNumber = "0" + RoomNumber;
            }

            // Encode into ASCII
            byte[] BDate = Encoding.ASCII.GetBytes(CheckIn);
            byte[] EDate = Encoding.ASCII.GetBytes(CheckOut);
            byte[] LockNo = Encoding.ASCII.GetBytes(RoomNumber);
            // Capture hex output
            StringBuilder cardHex = new StringBuilder(256);  // Need to return this value saw the funcrion getlslockno needs the carHex value

            // Make sure the VB6 byte types match your C# byte[] parameters
            //If using byte, use a byte value:
            byte usbDetectedKey = 1;  // This 1 means the USB is detected
            int dlsCoID = 1;          // This 1 means the DlsCoID of the location it will be 1
            int CardNo = 1;          // Set 1; This gets store as little Lock 1 in hoteconfiguration table which gets returned by function. Add to config database or not optional
            int dai = 1;            // Add to config database values should be 0 for now and not used for this demo app can put 1 if not and not used by function
            int LLock = 1;           // This should be 1 for guest card configured through the hotel configuration you will need to add Value to config file or not optional
            int pdoors = 0;          // This should define number of doors the guest card has access to 1-255 see hoteconfiguration table
            int rc = GuestCard(
                usbDetectedKey,  // d12
                dlsCoID,         // dlsCoID (1)
                (byte)CardNo,    // CardNo (1)
                (byte)dai,       // dai (1)
                (byte)LLock,          // LLock = 1 default .LLock for guest cards is set
                (byte)pdoors,    // pdoors = 0 (Defaults)
                BDate,           // BDate from GuestBDate.ToString()
                EDate,           // EDate from GuestEDate.ToString()
                LockNo,          // LockNo from GuestRoomID.ToString()
                cardHex);        // cardHex (this receives card data)
                                 // you have to have the correct room number in bytes to use for room number

            Console.WriteLine("Result: " + rc.ToString());
            Console.WriteLine("Card Hex: " + cardHex.ToString());   // cardHex is the card string need to return this task from the function

            // A beep means the encoder accepted the write; on any nonzero code nothing sounds and
            // the code is returned.
            if (rc == 0)
            {
                CreateBeep(usbDetectedKey, rc);
            }
            return rc;
        }
        /// <summary>
        /// Reads the current card and sends the same data back to CardErase. Reading first is
        /// required because the erase call takes the card's own data string.
        /// </summary>
        public static void CardErase()
        {
            // Use a fixed usb device number 
            byte usbType = 1;     // USB is detected

            int dlsCoID = 1;

            // Initialize the USB port
            int rc = initializeUSB(usbType);
            if (rc != 0)
            {
                Console.WriteLine($"initializeUSB failed: {rc}");
                return;
            }
            Console.WriteLine("USB initialized.");
            try
            {

                // Read raw card bytes
                byte[] rawBytes = new byte[1024]; // typical max size
                // This uses the byte[] overload of ReadCard. Whatever the encoder returns is cut at
                // the first zero byte below, so unused buffer space is ignored.
                rc = ReadCard(usbType, rawBytes);
                if (rc != 0)
                {
                    Console.WriteLine($"Read Card failed: {rc}");
                    return;
                }

                // Convert to .NET string
                // rawAscii = encoding of raw bytes
                string rawAscii = BytesToNullTerminatedString(rawBytes);
                // An empty card or a read with no data stops here, before CardErase is called.
                if (string.IsNullOrEmpty(rawAscii))
                {
                    Console.WriteLine("No card data returned.");
                    return;
                }

                Console.WriteLine("Card data (raw):");
                Console.WriteLine(rawAscii);

                // Create an array from the ASCII bytes (preserves every byte)
                // DONT Remove any extra character use the value exactly.
                byte[] buf = Encoding.ASCII.GetBytes(rawAscii);

                // Copy into an array one byte longer and add null terminator
                byte[] buffData = new byte[buf.Length + 1];
                Array.Copy(buf, buffData, buf.Length);
                buffData[buffData.Length - 1] = 0x00; // ensure null termination

                // send the read data back to the encoder to erase it
                rc = CardErase(usbType, dlsCoID, buffData);
                // Only a successful erase is signalled with a beep; failures are not logged.
                if (rc == 0)
                {
                    CreateBeep(usbType, rc);
                }
            }
            finally
            {
                CloseUSB(usbType);
            }
        }
        /// <summary>
        /// Returns the ASCII text before the first zero byte, or the whole buffer if there is no
        /// zero, then trims whitespace. For example, bytes 41 42 20 00 43 give "AB".
        /// </summary>
        public static string BytesToNullTerminatedString(byte[] buf)
        {
            int nullIndex = Array.IndexOf(buf, (byte)0);
            if (nullIndex < 0) nullIndex = buf.Length;

            return Encoding.ASCII.GetString(buf, 0, nullIndex).Trim();
        }
        public static void CreateBeep(byte usbType, int rc)
        {
            // The duration is passed as a single byte, so it can range from 0 to 255.
            byte dur = 100;

            // The rc argument is overwritten here, so only the Buzzer result is logged.
            rc = Buzzer(usbType, dur);
            if (rc == 0)
            {
                Console.WriteLine($"Buzzer true.");
            }
            else
                Console.WriteLine("Buzzer false: " + rc.ToString());
        }
        public static void GetDLLVersion()
        {

            int MAX_BUF = 256;

            // The capacity sets the size of the buffer the native call can fill; 256 characters
            // must hold the full version text.
            StringBuilder bufVer = new StringBuilder(MAX_BUF);

            int rc = GetDLLVersion(bufVer);
            if (rc == 0)
            {
                // Convert StringBuilder to a proper VB6-style string
                string version = bufVer.ToString();   // already null-trimmed by marshaling
                Console.WriteLine("DLL Version: " + version);
            }
            else
            {
                Console.WriteLine($"Failed to get DLL version. Error code: {rc}");
            }

        }
    }
}

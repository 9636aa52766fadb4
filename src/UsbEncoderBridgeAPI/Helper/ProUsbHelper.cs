/*
 * Wraps a native card-encoder library through P/Invoke and builds card workflows on it: checking
 * which room a card opens, writing a guest card with check-in and check-out times, and binding a
 * room to a card with zeroed dates. The binding comes in two forms: one refuses cards that already
 * hold a lock number, the other does not check. Each workflow opens the channel with initializeUSB
 * and then reads the card's data string with ReadCard. It decodes that string through the
 * library's lookup calls, then compares or writes. CloseUSB runs in a finally block, so the
 * channel is released on every return after a successful open. Results are ints: 0 for success,
 * native error codes passed through unchanged, and local codes 2, 3, -1 and -2 for the checks done
 * here.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.AspNetCore.Hosting;


namespace UsbEncoderBridgeAPI.Helper
{
    public class ProUsbHelper
    {
        /// <summary>
        /// Every DllImport below loads from this relative path, so the library must be reachable
        /// there when the first native call runs.
        /// </summary>
        private const string path = "Runtime\\proRFL.dll";

        /// <summary>
        /// Passed as d12 to every native call that takes a channel; per the CloseUSB comment, 1
        /// selects the USB port.
        /// </summary>
        private const byte UsbType = 1;
        /// <summary>
        /// Passed as dlsCoID to the write, erase and lock-lookup calls; VerifyCard passes its own
        /// hotelId argument instead.
        /// </summary>
        private const int HotelId = 1;
        /// <summary>
        /// Sent as CardNo in every GuestCard call here.
        /// </summary>
        private const int CardIndex = 1;

        /// <summary>
        /// Result codes of the native calls. 0 is success; any other value is the library's error code.
        /// </summary>
        public enum RetVal
        {
            /// <summary>
            /// Nothing in this class uses this member; results are compared with the literal 0.
            /// </summary>
            RET_SUCCEED = 0
        }

        /// <summary>
        /// Only the instance keeps the hosting environment; the static card methods never touch it.
        /// </summary>
        public ProUsbHelper(IWebHostEnvironment webHostEnvironment)
        {
            WebHostEnvironment = webHostEnvironment;
        }

        public IWebHostEnvironment WebHostEnvironment { get; }


        /// <summary>
        /// Opens the channel given by d12 and returns 0 on success; each workflow calls it first
        /// and returns its code unchanged on failure.
        /// </summary>
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int initializeUSB(byte d12);

		/**
         *	功能：关闭/释放 Prorfl.dll 动态库及其占有的资源，使用完毕需要调用本函数
		 *
		 *  d12: 2：并口; 1：USB口; 0：RS232; 14: 蓝牙
         */
		[DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern void CloseUSB(byte d12);
		/**
         *	功能：给宾客制作宾客卡用于开启房间
		 *	返回值：0正常；其他异常码，请参考函数定义
         */
		[DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int GuestCard(byte d12, int dlsCoID, byte CardNo, byte dai, byte LLock, byte pdoors, 
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 10)]
        byte[] BDate, 
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 10)]
        byte[] EDate,
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]
        byte[] LockNo, [Out] byte[] cardHexStr);


        /// <summary>
        /// Writes the decoded card type into the caller-sized StringBuilder; VerifyCard ignores the
        /// returned code and only logs the text.
        /// </summary>
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetCardTypeByCardDataStr(
        [MarshalAs(UnmanagedType.LPStr)] string cardHexStr, StringBuilder cardType);

        /// <summary>
        /// Writes the lock number stored on the card into lockNo; callers pass zeroed buffers of 16
        /// or 8 bytes and decode them as ASCII, trimming nulls.
        /// </summary>
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetGuestLockNoByCardDataStr(int dlsCoID, [MarshalAs(UnmanagedType.LPStr)] string cardHexStr, byte[] lockNo);

        /// <summary>
        /// Writes the card's expiry into eTime; VerifyCard expects ten digits in yyMMddhhmm order.
        /// </summary>
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetGuestETimeByCardDataStr(int dlsCoID, [MarshalAs(UnmanagedType.LPStr)] string cardHexStr, StringBuilder eTime);

        /// <summary>
        /// Callers pass a 1024-byte buffer and read it back as ASCII text padded with nulls.
        /// </summary>
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int ReadCard(byte d12, [Out] byte[] buffData);

        /**
         *	功能：清除卡片，使卡片不可使用
		 *	返回值：0正常；其他异常码，请参考函数定义
         */
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int CardErase(byte d12, int dlsCoID, byte[] cardHexStr);

        /**
         *	功能：控制写卡器蜂鸣器响声，用于辨别硬件是否安装正常；
         */
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int Buzzer(byte d12, byte t);

        /**
         *	功能：获取USB接口模块dll动态库的版本号
         */
        [DllImport(path, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetDLLVersion([Out] StringBuilder bufVer);



        /// <summary>
        /// Parses exactly ten digits laid out as year, month, day, hour and minute into a DateTime
        /// with zero seconds. It returns false and leaves dt at MinValue when the input is null,
        /// has the wrong length, or has a non-numeric field. For example, "2503151230" gives
        /// 2025-03-15 12:30.
        /// </summary>
        public static bool TryParseProUsbTime(string yyMMddhhmm, out DateTime dt)
        {
            dt = DateTime.MinValue;

            if (string.IsNullOrEmpty(yyMMddhhmm) || yyMMddhhmm.Length != 10)
                return false;

            // substring parse
            if (!int.TryParse(yyMMddhhmm.Substring(0, 2), out int yy)) return false; // year
            if (!int.TryParse(yyMMddhhmm.Substring(2, 2), out int MM)) return false; // month
            if (!int.TryParse(yyMMddhhmm.Substring(4, 2), out int dd)) return false; // day
            if (!int.TryParse(yyMMddhhmm.Substring(6, 2), out int hh)) return false; // hour
            if (!int.TryParse(yyMMddhhmm.Substring(8, 2), out int mm)) return false; // minute

            // Two-digit years map only into 2000–2099, so "99" becomes 2099.
            int fullYear = 2000 + yy; // assumes 20xx for all yy
                                      // adjust if encoder may use different century

            try
            {
                // The constructor throws on impossible values such as month 13, hour 24 or
                // February 30, and the catch turns that into false. For example, "2502301200"
                // yields false.
                dt = new DateTime(fullYear, MM, dd, hh, mm, 0);
                return true;
            }
            catch
            {
                // invalid date/time values
                return false;
            }
        }

        /// <summary>
        /// Carries the same two values as the parameters of VerifyCard.
        /// </summary>
        public record VerifyCardRequest(int hotelId, string RoomNumber);
        /**
         * Returns error code 0 if successful
         */
        public static int VerifyCard(int hotelId, string RoomNumber)
        {
            // Builds the 8-character lock number by left-padding with zeros to 4 and then
            // right-padding to 8. For example, "12" becomes "0012" and then "00120000".
            string LockNo = RoomNumber.PadLeft(4, '0').PadRight(8, '0');
 


            // Output for the stored lock number: empty, so no byte of the requested one is left in it.
            byte[] LockNoBuf = new byte[16];


            byte rfidChannel = UsbType;
				// This early return comes before the try, so CloseUSB is not called when opening
				// fails.
				int result = initializeUSB(rfidChannel);

            if (result != 0)
            {
                Console.WriteLine("initializeUSB failed: " + result);
                return result;
            }


                    // Every return from here on, including the local codes 2 and 3, passes through
                    // the finally that closes the channel.
                    try
                    {


                        byte[] buffer = new byte[1024]; // increase buffer size for card data
                        result = ReadCard(rfidChannel, buffer);

                        if (result != 0)
                        {
                            Console.WriteLine("ReadCard failed: " + result);
                            return result;
                        }
                        else
                        {

                            // The whole 1024-byte buffer is decoded, and Trim('\0') then strips
                            // nulls from both ends; any byte above 127 decodes as '?'.
                            string rawCardData = Encoding.ASCII.GetString(buffer).Trim('\0'); // trim trailing nulls
                            Console.WriteLine("raw card data: " + rawCardData);

                            // Optional: get card type
                            var cardType = new StringBuilder(16);
                            // The card type only feeds the log line below; a failed lookup does
                            // not stop verification.
                            GetCardTypeByCardDataStr(rawCardData, cardType);
                            Console.WriteLine("card type: " + cardType.ToString());


                            // Get LockNo
                            int lockResult = GetGuestLockNoByCardDataStr(hotelId, rawCardData, LockNoBuf);
                            // A failed lock lookup is reported as 3, meaning no readable guest
                            // card, rather than passing the native code through.
                            if (lockResult == 0)
                            {
                                // The 16-byte buffer starts zeroed, so bytes the library leaves
                                // unwritten are removed by TrimEnd.
                                string storedLockNoStr = Encoding.ASCII.GetString(LockNoBuf).TrimEnd('\0');

                                // This is an exact string match against the padded room number.
                                // "12" and "012" both pad to "00120000" and both match that card,
                                // while any difference returns 2.
                                if (storedLockNoStr != LockNo)
                                {
                                    Console.WriteLine("Configured Room Number On The Detected RFID Card is not " + RoomNumber);
                                    return 2;
                                }
                                else
                                {
                                Console.WriteLine("Guest LockNo: " + storedLockNoStr);
                                }
                    
                            }
                            else
                            {
                                Console.WriteLine("ProUsb Encoder Detected, RFID Card With Valid Card Data String Not Detected" );
                                return 3;
                            }
                                

                            // Optional: get check-out/expire time
                            var eTimeSb = new StringBuilder(16); // buffer for yymmddhhmm + null
                            // The expiry lookup is used only for logging; neither its failure nor
                            // a bad date changes the result of 0.
                            int eTimeResult = GetGuestETimeByCardDataStr(hotelId, rawCardData, eTimeSb);

                            if (eTimeResult == 0)
                            {
                                string yyMMddhhmm = eTimeSb.ToString().Trim('\0');
                                Console.WriteLine("EDate string: " + yyMMddhhmm);

                                // An expiry string that does not parse is only logged, not treated
                                // as an error.
                                if (TryParseProUsbTime(yyMMddhhmm, out DateTime checkedOutAt))
                                {
                                    Console.WriteLine("Checkout datetime: " + checkedOutAt.ToString("u"));
                                }
                                else
                                {
                                    Console.WriteLine("EDate present but invalid/unparseable.");
                                }
                            }
                            else
                            {
                                Console.WriteLine("GetGuestETimeByCardDataStr returned: " + eTimeResult + " (no checkout info or not guest card)");
                            }
                        } 

                    }
                    finally
                    {
                        CloseUSB(rfidChannel);
                    }


            // This point is reached only after the stored lock number matched the requested room.
            return 0;

        }


/// <summary>
/// Carries the three arguments of WriteGuestCard.
/// </summary>
public record WriteCardRequest(string RoomNumber, DateTime checkIn, DateTime checkOut);


/// <summary>
/// Opens the channel, reads the card and rejects empty data with 3. A card already bound to a
/// different room is rejected with 2. Otherwise the card is erased, rewritten as a guest card with
/// the stay dates and room, and a beep sounds on success. The method returns GuestCard's code.
/// </summary>
public static int WriteGuestCard(string roomNumber, DateTime checkIn, DateTime checkOut)
    {
        byte rfidChannel = UsbType;

        int result = initializeUSB(rfidChannel);
        if (result != 0)
        {
            Console.WriteLine("USB initialization failed: " + result);
            return result;
        }

        try
        {
            // First, read the card to check LockNo
            byte[] buffer = new byte[1024];
            result = ReadCard(rfidChannel, buffer);
            if (result != 0)
            {
                Console.WriteLine("No card detected. ReadCard returned: " + result);
                return result;
            }

            // Convert card data to string
            string cardDataStr = Encoding.ASCII.GetString(buffer).Trim('\0');
            // When data is all nulls or whitespace, nothing is looked up or written.
            if (string.IsNullOrWhiteSpace(cardDataStr))
            {
                Console.WriteLine("Card detected but empty or unreadable.");
                return 3;
            }

            // Optional: check existing LockNo
            byte[] lockBuf = new byte[8];
            // The lookup result is ignored; if it fails, the zeroed buffer yields an empty string,
            // and the card counts as unassigned.
            GetGuestLockNoByCardDataStr(HotelId, cardDataStr, lockBuf);
            string existingLockNo = Encoding.ASCII.GetString(lockBuf).Trim('\0');

            string LockNo = roomNumber.PadLeft(4, '0').PadRight(8, '0');
            // The card is accepted when it has no lock number, an all-zero one, or the same room's
            // number, so a card can be rewritten for its current room.
            if (!string.IsNullOrWhiteSpace(existingLockNo) && existingLockNo != "00000000" && existingLockNo != LockNo)
            {
                Console.WriteLine("Card already assigned to room: " + existingLockNo + ". Aborting.");
                return 2;
            }

            // Erase existing card data
            EraseCard(cardDataStr);

            // The "yy" format always gives two year digits, so this is ten characters and PadRight
            // changes nothing. For example, 2025-03-15 14:00 becomes "2503151400".
            byte[] BDate = Encoding.ASCII.GetBytes(checkIn.ToString("yyMMddHHmm").PadRight(10,'0')); // Hotel start
            byte[] EDate = Encoding.ASCII.GetBytes(checkOut.ToString("yyMMddHHmm").PadRight(10,'0'));   // Hotel end
            // This gives eight ASCII bytes whenever the room number has at most eight characters.
            byte[] LockNoBytes = Encoding.ASCII.GetBytes(LockNo);

            // This receives GuestCard's output; the method does not read it afterwards.
            byte[] cardHexStr = new byte[512];

            // Write Guest Key Card
            result = GuestCard(rfidChannel, HotelId, CardIndex, 1, 1, 0,
                               BDate, EDate, LockNoBytes, cardHexStr);

            // The arguments after CardIndex were 1, 1 and 0 for dai, LLock and pdoors, the same
            // values AssignRoomToCardSafe passes.
            if (result == 0)
            {
                Console.WriteLine("Guest card successfully written!");
                CreateBeep();
                Console.WriteLine("Result: " + result);
                Console.WriteLine("Card Hex: " + cardDataStr); // Card Hex is unique code per RFID card
            }
            else
            {
                Console.WriteLine("Failed to write guest card. Error code: " + result);
            }


            return result;
        }
        finally
        {
            // Runs after both success and failure of GuestCard, and also after the early returns 2
            // and 3.
            CloseUSB(rfidChannel);
        }
    }




        /// <summary>
        /// Binds a room's lock number to whatever card is present, with both dates as ten '0'
        /// characters. It does not look at the lock number already on the card and does not erase
        /// it first. Empty card data returns -1.
        /// </summary>
        public static int AssignRoomToCardUnSafe(string RoomNumber)
        {
            string LockNo = RoomNumber.PadLeft(4, '0').PadRight(8, '0');
 
            byte[] BDate = Encoding.ASCII.GetBytes("0000000000");
            byte[] EDate = Encoding.ASCII.GetBytes("0000000000");
            byte[] LockNoBuf = Encoding.ASCII.GetBytes(LockNo);

            byte rfidChannel = UsbType;
				int result = initializeUSB(rfidChannel);

            if (result != 0)
            {
                Console.WriteLine("USB initialization failed: " + result);
                return result;
            }

            try
            {
            
            byte[] buffer = new byte[1024]; // increase buffer size for card data

result = ReadCard(rfidChannel, buffer);

if (result != 0)
{
    Console.WriteLine("No card detected. ReadCard returned: " + result);
    return result;
}


            // Convert card data to string
            string cardDataStr = Encoding.ASCII.GetString(buffer).Trim('\0');

            // Empty data returns -1 here, whereas WriteGuestCard returns 3 for the same case.
            if (string.IsNullOrWhiteSpace(cardDataStr))
            {
                Console.WriteLine("Card detected but empty or unreadable.");
                return -1;
            }

            Console.WriteLine("Card detected. Assigning room...");
            // Initialize "Room Key Card With LockNo(LockNo)" with "LockNo".
            byte[] cardHexStr = new byte[512];
            // The fourth argument is 0 where the safe path passes 1.
            result = GuestCard(rfidChannel, HotelId, CardIndex, 0, 1, 0,
                                         BDate, EDate, LockNoBuf, cardHexStr);

            

            // The result is logged before the success check, so failures are reported too.
            Console.WriteLine("Result: " + result);
            Console.WriteLine("Card Hex: " + cardDataStr); // Card Hex is unique code per RFID card
            
            // The buzzer sounds only when the write returned 0.
            if (result == 0)
            {
                CreateBeep();
            }
            

            return result;
            } 
            
            
            finally
            {
                CloseUSB(rfidChannel);
            }
        }




        /// <summary>
        /// Same flow as AssignRoomToCardUnSafe, but any non-blank, non-zero lock number already on
        /// the card returns -2, even when it equals the requested room. WriteGuestCard, by
        /// contrast, allows rewriting for the same room.
        /// </summary>
        public static int AssignRoomToCardSafe(string RoomNumber)
        {
            string LockNo = RoomNumber.PadLeft(4, '0').PadRight(8, '0');
 
            byte[] LockNoBuf = Encoding.ASCII.GetBytes(LockNo);

            byte rfidChannel = UsbType;
				int result = initializeUSB(rfidChannel);

            if (result != 0)
            {
                Console.WriteLine("USB initialization failed: " + result);
                return result;
            }

            try
            {
            
            byte[] buffer = new byte[1024]; // increase buffer size for card data

result = ReadCard(rfidChannel, buffer);

if (result != 0)
{
    Console.WriteLine("No card detected. ReadCard returned: " + result);
    return result;
}


            // Convert card data to string
            string cardDataStr = Encoding.ASCII.GetString(buffer).Trim('\0');

            if (string.IsNullOrWhiteSpace(cardDataStr))
            {
                Console.WriteLine("Card detected but empty or unreadable.");
                return -1;
            }


             // Check if the card is already assigned
            byte[] lockBuf = new byte[8];
            // The lookup result is ignored; on failure, the zeroed 8-byte buffer decodes to an
            // empty string and the card is treated as free.
            GetGuestLockNoByCardDataStr(HotelId, cardDataStr, lockBuf);
            string existingLockNo = Encoding.ASCII.GetString(lockBuf).Trim('\0');

            // "00000000" counts as unassigned, the same pattern the zero-date writes leave in the
            // date fields.
            if (!string.IsNullOrWhiteSpace(existingLockNo) && existingLockNo != "00000000") // card already has a lock
            {
                Console.WriteLine("Card already assigned to room: " + existingLockNo + ". Aborting write to prevent overwrite.");
                return -2; // custom code for "card already assigned"
            }


            Console.WriteLine("Card is free. Assigning room...");

            // Initialize "Room Key Card With LockNo(LockNo)" with "LockNo".


            
                byte[] BDate = Encoding.ASCII.GetBytes("0000000000"); // Hotel start date
                byte[] EDate = Encoding.ASCII.GetBytes("0000000000"); // Hotel end date

                // GuestCard's output is decoded for logging by BytesToNullTerminatedString below.
                byte[] cardHexStr = new byte[512];
                result = GuestCard(rfidChannel, HotelId, CardIndex, 1, 1, 0,
                                             BDate, EDate, LockNoBuf, cardHexStr);

                

                Console.WriteLine("Result: " + result);
                Console.WriteLine("Card Hex: " + BytesToNullTerminatedString(cardHexStr));
                
                if (result == 0)
                {
                    CreateBeep();
                }
            


            return result;
            } 
            
            
            finally
            {
                CloseUSB(rfidChannel);
            }



        }

        /// <summary>
        /// Sends 100 as the buzzer parameter on the USB channel. Every caller here invokes it
        /// between initializeUSB and CloseUSB, and a failure is only logged.
        /// </summary>
        public static void CreateBeep()
        {
            byte beepLength = 100;
            int result = Buzzer(UsbType, beepLength);
            if (result == 0)
            {
                Console.WriteLine("Buzzer true.");
                
            }
            else
            {
                Console.WriteLine("Buzzer false: " + result);
            }
        }

        /// <summary>
        /// Shares its name with the native import; C# picks the extern by its StringBuilder
        /// parameter, so this call does not recurse.
        /// </summary>
        public static void GetDLLVersion()
        {
            int bufSize = 256; // set desired buffer size
            StringBuilder bufVer = new StringBuilder(bufSize);

            // The library writes the version text into bufVer, which holds 256 characters.
            int result = GetDLLVersion(bufVer);

            if (result == 0)
            {

                string ver = bufVer.ToString();
                Console.WriteLine("DLL Version: " + ver);
                
            }
            else
            {
                Console.WriteLine($"Failed to get DLL version. Error code: {result}");
            }
        }





        //Convert byte array to string
        public static string BytesToNullTerminatedString(byte[] buf)
        {
            // The length runs up to the first zero byte, or the whole array if there is none. For
            // example, {0x41, 0x42, 0, 0x43} gives "AB", with surrounding whitespace trimmed.
            int len = Array.IndexOf(buf, (byte)0);
            if (len < 0) len = buf.Length;
            return Encoding.ASCII.GetString(buf, 0, len).Trim();
        }


        // Erase RFID card, used by guest e-write
        private static void EraseCard(string cardHexStr)
        {
            // Step 1: Convert string to byte array
            byte[] cardBytes = Encoding.ASCII.GetBytes(cardHexStr);

            // Step 2: Add null terminator
            byte[] cardHexBytes = new byte[cardBytes.Length + 1];
            // Copies into an array one byte longer, so the native call receives the data string
            // followed by a null.
            Array.Copy(cardBytes, cardHexBytes, cardBytes.Length);
            // A new byte array starts zeroed, so this sets the terminator explicitly rather than
            // relying on that.
            cardHexBytes[cardHexBytes.Length - 1] = 0; // null terminator

            // Step 3: Call the DLL function
            int result = CardErase(UsbType, HotelId, cardHexBytes);

            // Step 4: Check result
            if (result == 0)
            {
                Console.WriteLine("Card erased successfully.");
                CreateBeep();

                // Pauses 500 ms after a successful erase, before WriteGuestCard continues to
                // GuestCard.
                Thread.Sleep(500); // Give encoder time to clear buffer
            }
            else
            {
                // An erase failure is only logged; the caller receives no result.
                Console.WriteLine("Card erase failed: " + result);
            }
        }



    }



}

namespace UsbEncoderBridgeAPI.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

public static class BaseAddress
{
    /// <summary>
    /// Picks the API root by hosting environment. Staging and Production both get the live address.
    /// </summary>
    public static string StandaloneBase(IWebHostEnvironment webHostEnvironment)
    {
        /**
         * Cleaner way of switching base address and environment specific code. 
         */

        // Default
        string apiBaseAddress = "";

        // Namespace specific static base address.
        if (webHostEnvironment.IsDevelopment())
        {
            apiBaseAddress = "http://localhost:5119"; // Local API path. Dev use.

        } else {
            
            apiBaseAddress = "https://hms.example" ; // Live API path.
        }

        return apiBaseAddress;


    }
}

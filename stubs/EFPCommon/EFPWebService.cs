// Stand-in for the client of the EFP web service, whose server can't be had here: the transmitter control code of a
// filing type comes from the environment variable EFP_TCC_<type>, each '-' of the type made '_'.
using System;

namespace EFPCommon.EFPWebService
{
    public static class Client
    {
        public static string GetTransmitterControlCode(string type)
        {
            return Environment.GetEnvironmentVariable("EFP_TCC_" + type.Replace('-', '_'));
        }
    }
}

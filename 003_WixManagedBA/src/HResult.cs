/*
 * Small HRESULT helpers: a success test by sign, conversions between Win32 codes and HRESULTs, and
 * building a custom error code.
 */
namespace Wix.ManagedBA
{
    class HResult
    {
        private const int HresultWin32Prefix = unchecked((int)0x80070000);
        private const uint SeverityErrorPrefix = 1U;
        private const uint FacilityWixPrefix = 500U;

        public static readonly int E_WIXSTDBA_CONDITION_FAILED = MakeHResult(SeverityErrorPrefix, FacilityWixPrefix, 1);

        public static bool Succeeded(int status)
        {
            return 0 <= status;
        }

        public static int HResultFromWin32(int win32Code)
        {
            return win32Code | HresultWin32Prefix;
        }

        public static int HResultToWin32(int hResult)
        {
            // Keeps the low 16 bits, so 0x80070652 becomes 0x652 (1618); the facility and severity
            // bits are dropped.
            return hResult & 0xFFFF;
        }

        public static int MakeHResult(uint severity, uint facility, uint errorNo)
        {
            var hr = 0x80000000u;
            // Facility goes in bits 16 and up, so facility 500 with error 1 gives 0x81F40001.
            hr |= (facility << 16);
            hr |= errorNo;
            return (int)hr;
        }
    }
}

/*
 * Win32 codes used for bundle exit results, such as user exit and reboot required or initiated.
 */
namespace Wix.ManagedBA
{
    class Win32Error
    {
        public const int ERROR_CANCELLED = 1223;
        public const int ERROR_INSTALL_USEREXIT = 1602;
        public const int ERROR_PRODUCT_VERSION = 1638;
        public const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
    }
}

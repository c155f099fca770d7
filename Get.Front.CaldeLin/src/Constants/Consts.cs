/*
 * Shared string constants: the sender label passed with user-facing error messages, the short and
 * client names, the custom data key and the names of the setting parameters.
 */
namespace Get.Front.CaldeLin.Constants
{
    internal class Consts
    {
        internal const string Sender = "Get.Front.CaldeLin";
        internal const string ShortSender = "CaldeLin";
        internal const string CustomDataKey = "CaldeLinCustomData";
        internal const string IikoClientName = "CaldeLin Client";
        internal const string BaseUrlParamName = "BaseUrl";
        internal const string ClientSecretParamName = "ClientSecret";
        internal const string RequestTimeoutPerSecParamName = "RequestTimeoutPerSec";
        internal const string PinParamName = "Pin";
        internal const string WaiterPortParamName = "WaiterPort";
        internal const string FullLogParamName = "FullLog";
        internal const string MainTerminalParamName = "IsMainTerminal";
    }
}

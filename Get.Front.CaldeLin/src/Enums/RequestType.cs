/*
 * HTTP methods ApiClient supports; any other value makes it throw ArgumentException.
 */
namespace Get.Front.CaldeLin.Enums
{
    internal enum RequestType
    {
        GET = 0,
        POST = 1
    }
}

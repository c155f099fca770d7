/*
 * Exception that always requires a message and can wrap an inner exception to keep the underlying
 * cause.
 */
using System;

namespace Get.Front.CaldeLin.Exceptions;

internal class WaiterApiException : Exception
{
    public WaiterApiException(string message)
        : base(message)
    {
    }

    public WaiterApiException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

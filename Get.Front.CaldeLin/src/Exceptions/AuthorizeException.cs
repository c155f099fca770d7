/*
 * Exception type carrying only an optional message, with nothing added to Exception.
 */
using System;

namespace Get.Front.CaldeLin.Exceptions;

internal class AuthorizeException : Exception
{
    public AuthorizeException()
    {
    }

    public AuthorizeException(string message)
        : base(message)
    {
    }
}

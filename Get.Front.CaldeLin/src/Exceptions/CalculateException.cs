/*
 * Separate exception type with an optional message and no other data.
 */
using System;

namespace Get.Front.CaldeLin.Exceptions;

internal class CalculateException : Exception
{
    public CalculateException()
    {
    }

    public CalculateException(string message)
        : base(message)
    {
    }
}

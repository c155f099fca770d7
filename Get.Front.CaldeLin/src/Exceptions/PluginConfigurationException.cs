/*
 * Exception type that carries only an optional message and adds no behavior.
 */
using System;

namespace Get.Front.CaldeLin.Exceptions;

internal class PluginConfigurationException : Exception
{
    public PluginConfigurationException()
    {
    }

    public PluginConfigurationException(string message)
        : base(message)
    {
    }
}

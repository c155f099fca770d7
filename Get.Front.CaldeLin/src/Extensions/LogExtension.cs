/*
 * ILog helpers that prefix lines with a source tag and use PluginSettingsHelper.FullLog to choose
 * between the full exception text and just its message.
 */
using System;
using Get.Front.CaldeLin.Helpers;
using Resto.Front.Api;

namespace Get.Front.CaldeLin.Extensions;

internal static class LogExtension
{
    internal static void Info(this ILog log, string source, string message)
    {
        log.Info($"[{source}] - {message}");
    }

    /// <summary>
    /// A call with an exception and one string binds here, because the other overload would need
    /// its default. Aggregates are split into one line per inner exception, one level deep.
    /// </summary>
    internal static void Error(this ILog log, Exception ex, string message = "")
    {
        if (!string.IsNullOrEmpty(message)) log.Error(message);
        if (ex is AggregateException aggregateException)
            foreach (var innerException in aggregateException.InnerExceptions)
                PrintError(log, innerException);
        else
            PrintError(log, ex);
    }

    private static void PrintError(ILog log, Exception ex)
    {
        if (PluginSettingsHelper.FullLog)
            log.Error($"{ex}");
        else
            log.Error(ex.Message);
    }

    internal static void Error(this ILog log, Exception ex, string source, string message = "")
    {
        if (!string.IsNullOrEmpty(message)) log.Error($"[{source}] - {message}");
        log.Error(PluginSettingsHelper.FullLog ? $"[{source}] - {ex}" : $"[{source}] - {ex?.Message}");
    }
}

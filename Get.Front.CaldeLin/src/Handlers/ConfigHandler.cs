/*
 * Builds the plugin's settings store: a fixed set of typed parameters with defaults is handed to a
 * ConfigManager backed by a JSON file in the terminal's configs directory. Two handlers pass that
 * manager's log messages to the plugin log and forward its save notifications to
 * PluginSettingsHelper. Initialize must run before ConfigManager is used, since the field stays
 * null until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using Get.Component.PluginConfigManager;
using Get.Component.PluginConfigManager.Events;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Helpers;
using Resto.Front.Api;

namespace Get.Front.CaldeLin.Handlers
{
    internal class ConfigHandler
    {
        /// <summary>
        /// The path is computed once, when the type is initialized, so PluginContext.Integration
        /// must already be available the first time ConfigHandler is touched.
        /// </summary>
        private static readonly string                      _configFilePath   = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "CaldeLinConfig.json");
        internal static         ConfigManager               ConfigManager;
        private static readonly ConfigParameter<int>        RequestTimeoutPerSec = new ConfigParameter<int>("RequestTimeoutPerSec", 30);
        internal static readonly ConfigParameter<string>    Pin                  = new ConfigParameter<string>("Pin", "1234");
        private static readonly ConfigParameter<int>        WaiterPort           = new ConfigParameter<int>("WaiterPort", 1337);
        private static readonly ConfigParameter<ConfigOption> FullLog            = new ConfigParameter<ConfigOption>("FullLog", PluginSettingsHelper.DefalutlChooserForBoolean.Last());
        private static readonly ConfigParameter<ConfigOption> IsMainTerminal     = new ConfigParameter<ConfigOption>("IsMainTerminal", PluginSettingsHelper.DefalutlChooserForBoolean.Last());
        internal static readonly ConfigParameter<string>    BaseUrl              = new ConfigParameter<string>("BaseUrl", "https://gate-service-api.stage.hotel.example");
        private static readonly ConfigParameter<string>     ClientSecret         = new ConfigParameter<string>("ClientSecret", string.Empty);

        
        /// <summary>
        /// Only parameters in this list reach the ConfigManager, so a new parameter field has no
        /// effect unless it is also added here. The capacity 7 matches the seven items listed.
        /// </summary>
        private static readonly List<IBaseParameter> BaseParameters = new List<IBaseParameter>(7)
            { BaseUrl, ClientSecret, RequestTimeoutPerSec, Pin, WaiterPort, FullLog, IsMainTerminal };


        internal static void Initialize()
        {
            ConfigManager = new ConfigManager(_configFilePath, "Get.Front.CaldeLin", BaseParameters);
        }

        /// <summary>
        /// Debug messages are written as Info with a class prefix. Every other level is written as
        /// Error together with the attached exception.
        /// </summary>
        internal static void OnLogMessagePrint(object sender, (LogLevel logLevel, string message, Exception exc) e)
        {
            if (e.logLevel == LogLevel.Debug)
            {
                PluginContext.Log.Info($"[{nameof(ConfigHandler)}] - {e.message}");
            }
            else
            {
                PluginContext.Log.Error(e.exc, nameof(ConfigHandler), e.message);
            }
        }

        /// <summary>
        /// Each modified parameter is logged as a warning. The list is then copied into
        /// PluginSettingsHelper before CheckModifiedParams runs, so that check sees this save's
        /// changes.
        /// </summary>
        internal static void OnConfigurationChanged(object sender, ConfigurationSavedEventArgs e)
        {
            e.ModifiedParameters.ForEach(item => { PluginContext.Log.Warn($"[{nameof(ConfigHandler)}] - Update parametr {item}"); });
            
            PluginSettingsHelper.ModifiedParameters = e.ModifiedParameters.ToList();
            PluginSettingsHelper.CheckModifiedParams();
        }
    }
}

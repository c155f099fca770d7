/*
 * Stores per-order CustomData records as JSON strings in the terminal's custom data storage, one
 * entry per order id, and reads them back by id or all at once. Writes, reads and removal each
 * build the key from the same prefix plus the order id, while Clear and GetAll find entries by the
 * prefix alone. Whether a write or a removal is logged depends on the FullLog setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Front.CaldeLin.DTOs;
using Get.Front.CaldeLin.Helpers;
using Resto.Front.Api;
using Newtonsoft.Json;

namespace Get.Front.CaldeLin.Handlers
{
    /// <summary>
    /// Keeps one JSON record per order in terminal custom data, keyed as "CaldeLinCustomData_" plus
    /// the order id.
    /// </summary>
    internal class CustomDataHandler
    {
        /// <summary>
        /// A null record is ignored. Any existing non-empty entry under the key is removed before
        /// the new JSON is written, so the stored value is the latest serialized record.
        /// </summary>
        internal static void AddOrUpdate(CustomData customData)
        {
            if (customData == null) 
                return;

            // For example, an order id of 1b4e...c2 gives the key "CaldeLinCustomData_1b4e...c2";
            // TryGet and Remove must build the same string.
            var customDataName = string.Concat("CaldeLinCustomData", string.Format("_{0}", customData.OrderId));
            if (!string.IsNullOrEmpty(PluginContext.Operations.TryGetCustomData(customDataName) ?? string.Empty))
            {
                PluginContext.Operations.TryRemoveCustomData(customDataName);
            }
            
                
            PluginContext.Operations.AddOrUpdateCustomData(customDataName, JsonConvert.SerializeObject(customData));

            if (PluginSettingsHelper.FullLog)
            {
                PluginContext.Log.Info($"Order {customData.OrderNumber} (id: {customData.OrderId}). customData has been successfully added. Current customData:\n{JsonConvert.SerializeObject(customData, Formatting.Indented)}");
            }
        }

        
        /// <summary>
        /// Performs the same write as AddOrUpdate, then reads the key back to check it. It returns
        /// true only when a non-empty value is stored afterwards. Null input returns false without
        /// touching storage.
        /// </summary>
        internal static bool TryAdd(CustomData customData)
        {
            if (customData == null) 
                return false;
            
            var customDataName = string.Concat("CaldeLinCustomData", string.Format("_{0}", customData.OrderId));
            if (!string.IsNullOrEmpty(PluginContext.Operations.TryGetCustomData(customDataName) ?? string.Empty))
            {
                PluginContext.Operations.TryRemoveCustomData(customDataName);
            }
            PluginContext.Operations.AddOrUpdateCustomData(customDataName, JsonConvert.SerializeObject(customData));


            if (PluginSettingsHelper.FullLog)
            {
                PluginContext.Log.Info($"Order {customData.OrderNumber} (id: {customData.OrderId}). customData has been successfully added. Current customData:\n{JsonConvert.SerializeObject(customData, Formatting.Indented)}");
            }

            return !string.IsNullOrEmpty(PluginContext.Operations.TryGetCustomData(customDataName));
        }
        
        
        /// <summary>
        /// When the key is missing or its value is empty, customData is set to null and the method
        /// returns false.
        /// </summary>
        internal static bool TryGet(Guid id, out CustomData customData)
        {
            var customDataName = string.Concat("CaldeLinCustomData", string.Format("_{0}", id));
            var data = PluginContext.Operations.TryGetCustomData(customDataName);
            customData = !string.IsNullOrEmpty(data)
                         ? JsonConvert.DeserializeObject<CustomData>(data)
                         : null;

            return customData != null;
        }
        

        internal static void Remove(Guid id)
        {
            // The key is rebuilt in the same format the writers use. No check is made that the
            // entry exists before it is removed.
            PluginContext.Operations.TryRemoveCustomData("CaldeLinCustomData" + string.Format("_{0}", id));

            if (PluginSettingsHelper.FullLog)
            {
                PluginContext.Log.Info($"Order with id {id} remove from DB.");
            }
        }
        

        /// <summary>
        /// Keys are matched with Contains rather than StartsWith, so any key holding the prefix
        /// anywhere in it is removed.
        /// </summary>
        internal static void Clear()
        {
            var customDataKeys = PluginContext.Operations
                                              .GetAllCustomData()
                                              .Where(d => d.Key.Contains("CaldeLinCustomData"));

            foreach (var key in customDataKeys)
            {
                PluginContext.Operations.TryRemoveCustomData(key.Key);
            }
        }


        /// <summary>
        /// Every matching entry is deserialized, but only records with OrderClosed set are
        /// returned. Records for open orders stay in storage and are left out of the result. When
        /// nothing matches, the result is an empty list.
        /// </summary>
        internal static List<CustomData> GetAll()
        {
            var customDatas = new List<CustomData>();
            
            var customDataKeys = PluginContext.Operations
                                              .GetAllCustomData()
                                              .Where(d => d.Key.Contains("CaldeLinCustomData"));
            
            foreach (var customDataKey in customDataKeys)
            {
                customDatas.Add(JsonConvert.DeserializeObject<CustomData>(customDataKey.Value));
            }

            return customDatas.Where(d => d.OrderClosed).ToList();
        }
    }
}

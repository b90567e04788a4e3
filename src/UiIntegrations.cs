/*
 * Decides whether another mod's window is open by collecting visibility checks once and polling
 * them on demand. Initialize binds Epic Loot's static enchanting-table getter when that mod is
 * present. It also binds each loaded plugin's instance bool property DisplayingWindow.
 * OtherWindowVisible then asks all of them in turn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace JallaFen
{
    internal static class UiIntegrations
    {
        private static readonly string[] ConfigManagers={"com.bepis.bepinex.configurationmanager","_shudnal.ConfigurationManager"};
        private static readonly List<Func<bool>> windowsVisible=new List<Func<bool>>();
        private static Func<bool> tableVisible;

        internal static void Initialize()
        {
            tableVisible=null;
            windowsVisible.Clear();
            if(EpicLootBridge.Present)
            {
                var type=AccessTools.TypeByName("EpicLoot_UnityLib.EnchantingTableUI");
                var getter=type==null?null:AccessTools.Method(type,"IsVisible",Type.EmptyTypes);
                // A missing or mismatched getter throws here, so the problem shows up during
                // Initialize instead of as a silent false later.
                if(getter==null||!getter.IsStatic||getter.ReturnType!=typeof(bool))throw new MissingMethodException("Epic Loot enchanting-window visibility is unavailable.");
                tableVisible=(Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),getter);
            }
            foreach(var entry in Chainloader.PluginInfos)
            {
                var plugin=entry.Value.Instance; if(!plugin)continue;
                var displayingWindow=plugin.GetType().GetProperty("DisplayingWindow",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
                var getter=displayingWindow?.PropertyType==typeof(bool)&&displayingWindow.GetIndexParameters().Length==0?displayingWindow.GetGetMethod(true):null;
                // Because throwOnBindFailure is false, a getter that cannot bind yields null, and
                // that plugin is skipped.
                var visible=getter==null?null:(Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),plugin,getter,false);
                if(visible==null)continue;
                // The known configuration managers go to the front of the list, so they are polled
                // first.
                if(Array.IndexOf(ConfigManagers,entry.Key)>=0)windowsVisible.Insert(0,visible);else windowsVisible.Add(visible);
            }
        }

        internal static bool OtherWindowVisible()
        {
            // Reports a window as open whenever detection is unavailable or throws, so callers
            // refuse rather than go ahead.
            if(!Features.Has(Feature.ExternalUi))return true;
            try
            {
                if(Compatibility.WindowVisible()||(tableVisible!=null&&tableVisible()))return true;
                foreach(var visible in windowsVisible)if(visible())return true;
                return false;
            }
            catch(Exception error){Plugin.WarnOnce("External window detection",error);return true;}
        }
    }
}

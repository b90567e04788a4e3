/*
 * Allows this plugin's inventory actions only while the game's inventory screen is in a plain
 * state. Patches on InventoryGui.Show and Hide open and close a session that records the opened
 * container and whether it is ordinary storage. Allowed then runs an ordered chain of checks and
 * reports the first reason it refuses. Other helpers read the pointer, controller and focus state,
 * so input is taken only for the player's own grid.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace JallaFen
{
    internal static class UiSafety
    {
        private static readonly string[] DialogNames=
        {
            "m_variantDialog","m_splitDialog","m_skillsDialog","m_textsDialog","m_trophiesPanel","m_achievementsPanel"
        };
        /// <summary>
        /// Filled once by the static constructor with whichever named InventoryGui fields exist, so
        /// missing fields are skipped.
        /// </summary>
        private static readonly List<System.Reflection.FieldInfo> Dialogs=new List<System.Reflection.FieldInfo>();
        private static bool validSession;
        private static Container sessionContainer;
        private static int sessionRevision;
        private static readonly HashSet<string> Processors=new HashSet<string>(StringComparer.Ordinal)
        {"Smelter","Fermenter","CookingStation","CraftingStation","Incinerator","SapCollector","Beehive","ShieldGenerator","Windmill"};

        static UiSafety()
        {
            foreach(var name in DialogNames)
            {
                var dialog=AccessTools.Field(typeof(InventoryGui),name);
                if(dialog!=null)Dialogs.Add(dialog);
            }
        }

        internal static void Begin(Container container)
        {
            IllusionWindow.Close();
            sessionContainer=container;
            sessionRevision=Compatibility.Revision;
            // With no container, the player's own inventory is open, and that counts as valid. Any
            // other container must pass IsPlainContainer.
            validSession=!container||IsPlainContainer(container);
        }

        internal static void End()
        {
            validSession=false;
            sessionContainer=null;
            IllusionWindow.Close();
        }

        private static bool IsPlainContainer(Container container)
        {
            if(!container)return false;
            // Checks every MonoBehaviour on the container and its parents, inactive ones included.
            // A processor type rejects the container. So does a type from an assembly that is
            // neither the game's nor this plugin's, unless Compatibility.Storage accepts it.
            foreach(var behaviour in container.GetComponentsInParent<MonoBehaviour>(true))
            {
                if(!behaviour)continue;
                var type=behaviour.GetType();
                if(Processors.Contains(type.Name)||Compatibility.Processor(type))return false;
                if(type.Assembly!=typeof(Container).Assembly&&type.Assembly!=typeof(Plugin).Assembly&&!Compatibility.Storage(type))return false;
            }
            return true;
        }

        internal static bool Allowed()
        {
            string ignored;
            return Allowed(out ignored);
        }

        /// <summary>
        /// Always returns false, so each refusal in Allowed is a single return that also fills in
        /// reason.
        /// </summary>
        private static bool Blocked(string message, out string reason)
        {
            reason=message;
            return false;
        }

        internal static bool Allowed(out string reason)
        {
            reason=null;
            var gui=InventoryGui.instance;
            var player=Player.m_localPlayer;
            if(!gui||!player||!InventoryGui.IsVisible()||!Native.InventoryAnimator(gui).GetBool("visible")||!gui.m_inventoryRoot.gameObject.activeInHierarchy)
                return Blocked("Open your inventory first.", out reason);
            // When Compatibility.Revision has changed since the last check, the open container is
            // classified again. With no container, the earlier result stands.
            if(sessionRevision!=Compatibility.Revision)
            {
                sessionRevision=Compatibility.Revision;
                if(sessionContainer)validSession=IsPlainContainer(sessionContainer);
            }
            if(!validSession)return Blocked(sessionContainer?"This container is not plain storage.":"Inventory session not detected. Close and reopen your inventory.", out reason);
            if(player.IsDead()||player.InCutscene()||player.IsTeleporting())return Blocked("Wait until your character can use the inventory.", out reason);
            // The container the gui holds must still be the one recorded in Begin. Null matches
            // the own-inventory session.
            if(Native.Container(gui)!=sessionContainer)return Blocked("The inventory context changed. Close and reopen it.", out reason);
            // A negative craft timer means no craft is running. Any value from zero upward blocks.
            if(player.GetCurrentCraftingStation()!=null||Native.CraftTimer(gui)>=0f)
                return Blocked("Close the crafting station and open your inventory independently.", out reason);
            if(Console.IsVisible()||Menu.IsVisible()||StoreGui.IsVisible()||TextInput.IsVisible()||UnifiedPopup.IsVisible()||
                Minimap.IsOpen()||Chat.instance&&Chat.instance.HasFocus()||TextViewer.instance&&TextViewer.instance.IsVisible())
                return Blocked("Close the other menu or text window first.", out reason);
            // Checked separately from OtherWindowVisible, which would also answer true here, so
            // that this message can point to the log.
            if(!Features.Has(Feature.ExternalUi))return Blocked("External window checks are unavailable. See BepInEx/LogOutput.log.", out reason);
            if(UiIntegrations.OtherWindowVisible())return Blocked("Close the enchanting table or configuration window first.", out reason);
            foreach(var dialog in Dialogs)if(Native.Active(dialog.GetValue(gui)))return Blocked("Close the inventory dialog first.", out reason);
            return true;
        }

        internal static bool Typing()
        {
            var selected=EventSystem.current?EventSystem.current.currentSelectedGameObject:null;
            if(!selected||!selected.activeInHierarchy)return false;
            var field=selected.GetComponent<TMP_InputField>();
            var legacy=selected.GetComponent<InputField>();
            // True only when the selected object has a focused TextMeshPro or legacy input field.
            return field&&field.isFocused||legacy&&legacy.isFocused;
        }

        internal static ItemDrop.ItemData HoveredOwnItem()
        {
            var gui=InventoryGui.instance;
            if(!gui||!gui.m_playerGrid||!Player.m_localPlayer)return null;
            var point=ZInput.pointerPosition;
            if(IllusionWindow.CoversPointer(point))return null;
            // The screen position is truncated to whole numbers for the grid lookup. The result is
            // null when the illusion window covers the pointer, or when Illusions.Owns rejects the
            // item.
            var item=gui.m_playerGrid.GetItem(new Vector2i((int)point.x,(int)point.y));
            return Illusions.Owns(item)?item:null;
        }

        internal static bool PointerOnOtherPanel()
        {
            var gui=InventoryGui.instance;if(!gui)return false;
            var point=ZInput.pointerPosition;
            return !IllusionWindow.CoversPointer(point)&&(Over(gui.m_container,point)||Over(gui.m_crafting,point));
        }

        private static bool Over(RectTransform panel,Vector2 position)
        {
            return panel&&panel.gameObject.activeInHierarchy&&RectTransformUtility.RectangleContainsScreenPoint(panel,position);
        }

        internal static ItemDrop.ItemData ControllerItem()
        {
            var gui=InventoryGui.instance;
            if(!gui||!gui.m_playerGrid||!Player.m_localPlayer)return null;
            var selected=gui.m_playerGrid.GetGamepadSelectedItem();
            return Illusions.Owns(selected)?selected:null;
        }

        internal static bool PlayerGridFocused()
        {
            var gui=InventoryGui.instance;
            return gui&&gui.m_playerGrid&&gui.m_playerGrid.m_uiGroup&&gui.m_playerGrid.m_uiGroup.IsActive;
        }
    }

    [HarmonyPatch(typeof(InventoryGui),"Show",new[]{typeof(Container),typeof(int)})]
    internal static class InventoryShowPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container container){UiSafety.Begin(container);}
    }

    [HarmonyPatch(typeof(InventoryGui),"Hide")]
    internal static class InventoryHidePatch
    {
        [HarmonyPrefix]
        private static void Prefix(){UiSafety.End();}
    }

    [HarmonyPatch(typeof(InventoryGui),"Update")]
    internal static class InventoryBackPatch
    {
        /// <summary>
        /// Priority.First runs this before other Update prefixes. When IllusionWindow.Back reports
        /// it handled the press, ___m_shownFrames is set to zero. Errors are warned once and
        /// swallowed, so Update still runs.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static void Prefix(ref int ___m_shownFrames)
        {
            try{if(IllusionWindow.Back())___m_shownFrames=0;}catch(Exception error){Plugin.WarnOnce("Back button",error);}
        }
    }
}

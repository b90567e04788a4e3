// Stand-in for Valheim (assembly_valheim), written for JallaFen: GUIFramework.GuiInputField and the radial menu's Valheim.UI.ItemElement. Not the game's code.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.UI;

namespace GUIFramework
{
    public enum VirtualKeyboardState
    {
        Submitted,
        Cancelled
    }

    // The game's text box. On consoles a virtual keyboard opens for it; there is none here, so its state never changes.
    public class GuiInputField : TMP_InputField
    {
        public string VirtualKeyboardTitle { get; set; }

        public bool VirtualKeyboardOnActivate { get; set; }

#pragma warning disable 67
        public event Action<VirtualKeyboardState> VirtualKeyboardStateChange;
#pragma warning restore 67
    }
}

namespace Valheim.UI
{
    // One item of the hotbar's radial menu.
    public class ItemElement : UnityEngine.MonoBehaviour
    {
        public Image m_icon;

        public string Name { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(ItemDrop.ItemData item)
        {
            Name = Localization.instance.Localize(item.m_shared.m_name);
            if (m_icon)
            {
                m_icon.sprite = item.GetIcon();
            }
        }
    }
}

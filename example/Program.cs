// The start: does the hosts' part only. BepInEx's chainloader loads the plug-in, a small Valheim world is
// built (an ObjectDB with a few items, a local player holding some of them, the inventory open), and
// Unity's frames run. Each line of standard input is typed into the game's console, except
// `press <key>`, `hover <x> <y>` and `click <name>`.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        Paths.SetRoot(Path.Combine(AppContext.BaseDirectory, "game"));
        World.Build();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            World.Enter(line.Trim());
        }
    }
}

public static class World
{
    public static Player Player;

    // Loads the plug-in and builds the world; returns once the inventory is open.
    public static void Build()
    {
        new GameObject("Game").AddComponent<Game>();
        new GameObject("Console").AddComponent<Console>();
        new GameObject("Chat").AddComponent<Chat>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Chainloader.Load(typeof(JallaFen.Plugin));
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        db.m_items.Add(Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords));
        db.m_items.Add(Item("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords));
        db.m_items.Add(Item("AxeBronze", "$item_axe_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes));
        db.m_items.Add(Item("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows));
        db.m_items.Add(Item("HelmetBronze", "$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None));
        db.m_items.Add(Item("CapeDeerHide", "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder, Skills.SkillType.None));
        db.m_items.Add(Item("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, Skills.SkillType.None));
        db.UpdateRegisters();
        Player = new GameObject("Player").AddComponent<Player>();
        Player.SetLocalPlayer();
        Player.SetPlayerID(1, "Viking");
        foreach (string name in new[] { "SwordIron", "SwordBronze", "AxeBronze", "Bow", "HelmetBronze" })
            Player.GetInventory().AddItem(name, 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
        Host.Step();
        InventoryGui.instance.Show(null, 1);
        Host.Step();
    }

    // An item prefab as the game's data holds it: its ItemDrop and an "attach" model drawn with a material.
    public static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, Skills.SkillType skill)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token;
        shared.m_itemType = type;
        shared.m_skillType = skill;
        shared.m_maxStackSize = 1;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), Vector2.zero) };
        if (skill != Skills.SkillType.None)
            shared.m_attack.m_attackAnimation = type == ItemDrop.ItemData.ItemType.Bow ? "bow_fire" : "swing_longsword";
        GameObject model = new GameObject("attach");
        model.transform.SetParent(prefab.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader { name = "Custom/Creature" });
        return prefab;
    }

    // One line of input, then a few frames.
    public static void Enter(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 2 && words[0] == "press")
        {
            if (Enum.TryParse(words[1], out KeyCode key)) Host.Press(key);
            else ZInput.Press(words[1]);
        }
        else if (words.Length == 3 && words[0] == "hover")
        {
            foreach (InventoryElement element in InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>())
                if (element.m_pos.x == int.Parse(words[1]) && element.m_pos.y == int.Parse(words[2]))
                    Host.PointerPosition = ((RectTransform)element.transform).TransformPoint(((RectTransform)element.transform).rect.center);
        }
        else if (words.Length >= 2 && words[0] == "click")
        {
            string name = line.Substring(6).Trim();
            foreach (Selectable control in InventoryGui.instance.m_inventoryRoot.GetComponentsInChildren<Selectable>())
                if (control.name == name && control.isActiveAndEnabled)
                {
                    if (control is Button button) button.onClick.Invoke();
                    else if (control is Toggle toggle) toggle.isOn = !toggle.isOn;
                    break;
                }
        }
        else if (line.Length > 0)
        {
            Console.instance.TryRunCommand(line);
        }
        Host.Step();
        Host.Step();
    }
}

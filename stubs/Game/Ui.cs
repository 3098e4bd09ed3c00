// Stand-in for the game: its interface — Localization of $tokens, the console (Terminal, ConsoleCommand, Console), MessageHud, Hud, the inventory window (InventoryGui, InventoryGrid), Menu and TextInput; windows only hold a visible flag the host can set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+", RegexOptions.Compiled);

    public static Localization instance => m_instance;
    internal static void Setup() => m_instance = new Localization();
    internal static void Teardown() => m_instance = null;

    /// <summary>Adds or replaces the text of a word (the key without its $).</summary>
    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    /// <summary>Replaces every known $token in the text by its word; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Every line the terminal has shown.</summary>
    public readonly List<string> m_output = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild, OnlyClient, RemoteCommand, OnlyAdmin, AlwaysRefreshTabOptions;
        private readonly ConsoleEvent m_action;

        /// <summary>Registers the command under its name (a later registration of the same name replaces it).</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyClient = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant(); Description = description; m_action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; AllowInDevBuild = allowInDevBuild;
            OnlyClient = onlyClient; AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand; OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public void AddString(string text) => m_output.Add(text);

    /// <summary>Runs a typed line: the first word names the command, the line's words are its Args. Cheats stay off;
    /// the other flags are only held, so a command's own code decides who may use it.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0], out ConsoleCommand command)) { AddString("Unknown command: " + args[0]); return; }
        if (command.IsCheat) { AddString("Cheats are not enabled: " + args[0]); return; }
        command.RunAction(args);
    }

    /// <summary>Runs a typed line and returns the lines it printed.</summary>
    public string RunLine(string line)
    {
        int before = m_output.Count;
        AddString("> " + line);
        TryRunCommand(line);
        return string.Join("\n", m_output.Skip(before + 1));
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>The text of the last message shown, and of the last one of each kind (localized).</summary>
    public string m_lastMessage = "", m_lastCenter = "", m_lastTopLeft = "";

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        if (type == MessageType.Center) m_lastCenter = text; else m_lastTopLeft = text;
        m_lastMessage = text;
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
}

/// <summary>The inventory window: the player's grid, and the open container's grid while one is open.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public bool m_visible;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer;

    public void Show(Container container)
    {
        m_visible = true;
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (Player.m_localPlayer) m_playerGrid.SetInventory(Player.m_localPlayer.GetInventory());
        m_containerGrid.SetInventory(container ? container.GetInventory() : null);
        if (container) container.SetInUse(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.SetInventory(null);
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
    public void SetInventory(Inventory inventory) => m_inventory = inventory;

    /// <summary>Drops a dragged amount of an item from another (or this) inventory on cell pos: a stack of
    /// another kind there swaps places with the dragged stack, otherwise the amount moves or stacks in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        ItemDrop.ItemData occupant = m_inventory.GetItemAt(pos.x, pos.y);
        if (occupant == item) return true;
        bool other = occupant != null && (occupant.m_shared.m_name != item.m_shared.m_name
            || occupant.m_shared.m_maxStackSize <= 1 || (item.m_shared.m_maxQuality > 1 && occupant.m_quality != item.m_quality));
        if (other && amount == item.m_stack)
        {
            // The dragged stack leaves its cell, the occupant moves into that cell, the dragged stack takes the freed one.
            Vector2i from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, occupant, occupant.m_stack, from.x, from.y);
            return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

// The example host: plays the game and the BepInEx loader around the plug-in, and carries out
// script lines, one host action each, printing what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Start must run once before Run or Execute. Until then Plugin is null and the pieces map is
/// empty, and every verb relies on both and on the world Start sets up.
/// </summary>
public sealed class ScriptHost
{
    /// <summary>
    /// The name is assembly-qualified so Type.GetType can resolve the plug-in type from its own
    /// assembly. Because throwOnError is true, Start throws instead of adding a null component.
    /// </summary>
    public const string PluginTypeName = "DynamicStorageMaterials.DynamicStorageMaterialsPlugin, DynamicStorageMaterials";
    private readonly TextWriter output;
    /// <summary>
    /// Script names map to ZDO ids rather than GameObjects, so a name still resolves after a reload
    /// rebuilds the instance. Lookups ignore case, so "P1" and "p1" are the same piece.
    /// </summary>
    private readonly Dictionary<string, ZDOID> pieces = new Dictionary<string, ZDOID>(StringComparer.OrdinalIgnoreCase);
    public BaseUnityPlugin Plugin { get; private set; }

    public ScriptHost(TextWriter output) { this.output = output; }

    /// <summary>Loads the plug-in as BepInEx does, starts a local world and fires Jotunn's registration.</summary>
    public void Start()
    {
        // The engine is reset, the plug-in is added as a component, and the world is started. Only
        // then do the prefab and piece registration events fire, and one frame runs before the
        // results are checked.
        EngineHost.Reset();
        var manager = new GameObject("BepInEx_Manager");
        Plugin = (BaseUnityPlugin)manager.AddComponent(Type.GetType(PluginTypeName, true));
        GameHost.StartWorld();
        PrefabManager.FirePrefabsRegistered();
        PieceManager.FirePiecesRegistered();
        EngineHost.Frame();
        // The config file is reported as written or missing by whether it exists on disk at this
        // moment.
        Print("loaded " + Plugin.Info.Metadata.Name + " " + Plugin.Info.Metadata.Version + "; config " + Path.GetFileName(Plugin.Config.ConfigFilePath) + (File.Exists(Plugin.Config.ConfigFilePath) ? " written" : " missing"));
        PieceTable hammer = PieceManager.Instance.GetPieceTable("Hammer");
        // Null prefab entries are skipped, and only names beginning with "DSM_" are counted.
        var registered = ZNetScene.instance.m_prefabs.Where(p => p && p.name.StartsWith("DSM_", StringComparison.Ordinal)).ToList();
        Print("pieces registered: " + string.Join(", ", registered.Select(p => p.name)));
        // Of those prefabs, only the ones also in the Hammer table's piece list are printed, each
        // with its localized piece name.
        Print("in the Hammer menu: " + string.Join(", ", registered.Where(hammer.m_pieces.Contains).Select(p => p.name + " (" + Localization.instance.Localize(p.GetComponent<Piece>().m_name) + ")")));
    }

    public void Run(TextReader script)
    {
        // Lines are read to the end of the input. A line that fails with one of the caught
        // exception types does not stop the ones after it.
        for (string line; (line = script.ReadLine()) != null;) Execute(line);
    }

    /// <summary>Carries out one script line; a bad line prints an error and the run goes on.</summary>
    public void Execute(string line)
    {
        line = line.Trim();
        // Blank lines and lines starting with "#" are skipped without being echoed.
        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) return;
        output.WriteLine("> " + line);
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // rest is the line after the first word, used by verbs that take free text. For "config
        // General/Enabled = true", words[0] is "config" and rest is "General/Enabled = true".
        string rest = line.Substring(words[0].Length).Trim();
        try
        {
            // A frame runs only after a known verb finishes without throwing. An unknown verb or a
            // caught error leaves the frame count unchanged.
            if (!Verb(words[0].ToLowerInvariant(), words, rest)) Print("error: unknown verb " + words[0]);
            else EngineHost.Frame();
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
        {
            // Only these four exception types are printed. A missing word shows up here as an
            // IndexOutOfRangeException from w[n]. Any other exception leaves Execute and ends Run.
            Print("error: " + e.Message);
        }
        // The game message is checked after every line, including failed ones. The HUD's last
        // message is emptied once it has been printed.
        string message = GameHost.LastMessage;
        if (!string.IsNullOrEmpty(message)) { Print("message: " + Localization.instance.Localize(message)); MessageHud.instance.m_lastMessage = ""; }
    }

    private bool Verb(string verb, string[] w, string rest)
    {
        switch (verb)
        {
            case "frames": EngineHost.Frames(Int(w, 1)); return true;
            case "give": Print("given " + GameHost.Give(w[1], Int(w, 2)) + " " + w[1]); return true;
            case "place": Place(w); return true;
            // Without a fourth word the amount is -1, which Move treats as the whole stack.
            case "store": Move(Piece(w[1]), w[2], w.Length > 3 ? Int(w, 3) : -1, true); return true;
            case "take": Move(Piece(w[1]), w[2], w.Length > 3 ? Int(w, 3) : -1, false); return true;
            case "open": Print(Piece(w[1]).GetComponent<Container>().Interact(Player.m_localPlayer, false, false) ? "opened" : "not opened"); return true;
            case "close": InventoryGui.instance.Hide(); return true;
            case "hover": Print(HoverText(Piece(w[1]))); return true;
            case "key": Key(w); return true;
            case "console": Print(GameHost.RunConsole(rest).TrimEnd()); return true;
            case "config": SetConfig(rest); return true;
            // w[1] and the rest of its line are passed separately, and ConfigButton joins them
            // again, so labels containing spaces survive.
            case "button": ConfigButton(w[1], rest.Substring(w[1].Length).Trim()); return true;
            case "show": Show(w[1]); return true;
            case "inventory": Print("player: " + Items(Player.m_localPlayer.GetInventory())); return true;
            case "window": Window(); return true;
            case "click": Click(rest); return true;
            case "set": SetControl(rest); return true;
            case "remove": Remove(w[1]); return true;
            case "saved": Saved(w[1], w[2], Int(w, 3)); return true;
            case "save": GameHost.SaveWorld(); Print("world saved"); return true;
            case "reload": GameHost.ReloadWorld(); Print("world reloaded"); return true;
            case "client": GameHost.SetClient(true); Print("acting as a client"); return true;
            // "host" also turns admin on, while "client" leaves the admin state as it was.
            case "host": GameHost.SetClient(false); GameHost.SetAdmin(true); Print("acting as the host"); return true;
            // Any word other than "on" turns admin off.
            case "admin": GameHost.SetAdmin(w[1] == "on"); Print("admin " + w[1]); return true;
            default: return false;
        }
    }

    private void Print(string text) => output.WriteLine(text);

    /// <summary>
    /// Integers are read with the invariant culture. A missing or non-numeric word gives an
    /// ArgumentException naming the 1-based word, so "frames" alone reports word 2.
    /// </summary>
    private static int Int(string[] w, int i) =>
        i < w.Length && int.TryParse(w[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : throw new ArgumentException("expected a number at word " + (i + 1));

    /// <summary>
    /// The invariant culture means "1.5" needs a dot. Bad text throws a FormatException, which
    /// Execute catches.
    /// </summary>
    private static float Float(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>The placed piece the script named, found again through its ZDO after a reload.</summary>
    public GameObject Piece(string name)
    {
        // An unknown name yields null. A known id whose instance is absent from the scene also
        // ends up null, and the Unity bool test below rejects both.
        GameObject go = pieces.TryGetValue(name, out ZDOID id) ? ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        return go ? go : throw new ArgumentException("no placed piece named " + name);
    }

    // place PREFAB [x z] [as NAME]
    private void Place(string[] w)
    {
        // "as" is searched across all words, and the word after it becomes the name. A trailing
        // "as" with no name after it throws IndexOutOfRangeException.
        int named = Array.FindIndex(w, x => x == "as");
        // Default names count the entries already mapped, so the third piece placed without "as"
        // is "p3".
        string name = named > 0 ? w[named + 1] : "p" + (pieces.Count + 1);
        // Coordinates are read only with at least four words and no "as" at index 2. That keeps
        // "place X as NAME" from parsing the name as a number. The default x steps by 3 per mapped
        // piece: with two mapped, the piece goes to (6, 0, 3).
        Vector3 at = w.Length > 3 && named != 2 ? new Vector3(Float(w[2]), 0f, Float(w[3])) : new Vector3(pieces.Count * 3f, 0f, 3f);
        GameObject go = GameHost.Place(w[1], at);
        if (!go) { Print("not placed: " + w[1]); return; }
        pieces[name] = go.GetComponent<ZNetView>().GetZDO().m_uid;
        Print("placed " + name + " (" + w[1] + ") at " + at.x.ToString(CultureInfo.InvariantCulture) + " " + at.z.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Drags a stack between the player's grid and the open container's grid, as the inventory window does.</summary>
    private void Move(GameObject go, string itemId, int amount, bool intoContainer)
    {
        Container container = go.GetComponent<Container>();
        // The container is opened only when the inventory window is not already showing it. A
        // refused Interact aborts the move.
        if (InventoryGui.instance.m_currentContainer != container && !container.Interact(Player.m_localPlayer, false, false)) { Print("the container did not open"); return; }
        // One frame passes between opening the container and reading the window's grids.
        EngineHost.Frame();
        Inventory from = intoContainer ? Player.m_localPlayer.GetInventory() : container.GetInventory();
        // The grid is the destination: storing drops onto the container grid, and taking drops
        // onto the player grid.
        InventoryGrid grid = intoContainer ? InventoryGui.instance.m_containerGrid : InventoryGui.instance.m_playerGrid;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemId);
        // The item is matched by the shared display name of the prefab's ItemDrop, and the first
        // stack found is taken. An unknown id gives a null prefab and the "no ... to move" line.
        ItemDrop.ItemData item = prefab ? from.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : null;
        if (item == null) { Print("no " + itemId + " to move"); return; }
        Inventory to = grid.GetInventory();
        ItemDrop.ItemData same = to.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize);
        // The target cell is the first destination stack of the same item that still has room,
        // otherwise an empty slot.
        Vector2i cell = same != null ? same.m_gridPos : to.FindEmptySlot();
        int before = to.CountItems(item.m_shared.m_name);
        // The amount is capped at the stack size. "store c Wood 50" with a 30 stack drops at most
        // 30.
        grid.DropItem(from, item, amount < 0 ? item.m_stack : Mathf.Min(amount, item.m_stack), cell);
        // The moved count comes from the destination's count before and after the drop. A partial
        // drop reports the real number, and a full refusal reports "refused".
        int moved = to.CountItems(item.m_shared.m_name) - before;
        Print(moved > 0 ? "moved " + moved + " " + itemId : "refused " + itemId);
    }

    private static string HoverText(GameObject go)
    {
        // The hover target is set first, so the text is what the player sees while aiming at the
        // piece. Hoverable is looked up on the object and its parents.
        GameHost.SetHover(go);
        Hoverable hoverable = go.GetComponentInParent<Hoverable>();
        return hoverable != null ? Localization.instance.Localize(hoverable.GetHoverText()) : "(nothing to hover)";
    }

    // key KEY [PIECE]: presses the key for one frame while aiming at the piece
    private void Key(string[] w)
    {
        // The key name is parsed ignoring case. An unknown name makes Enum.Parse throw an
        // ArgumentException, which Execute prints.
        KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), w[1], true);
        if (w.Length > 2) HoverText(Piece(w[2]));
        Input.Press(key);
        // The key is held for exactly this one frame. Execute then runs another frame with it
        // released.
        EngineHost.Frame();
        Input.Release(key);
        Print("pressed " + key);
    }

    private ConfigEntryBase Entry(string path)
    {
        // The path is split at its first slash only. "General/Enabled" gives section "General" and
        // key "Enabled", and any later slashes stay in the key.
        int slash = path.IndexOf('/');
        if (slash < 0) throw new ArgumentException("expected Section/Key");
        var definition = new ConfigDefinition(path.Substring(0, slash).Trim(), path.Substring(slash + 1).Trim());
        return Plugin.Config.ContainsKey(definition) ? Plugin.Config[definition] : throw new ArgumentException("no config entry " + path);
    }

    // config Section/Key = value, as the configuration manager sets it
    private void SetConfig(string rest)
    {
        int equals = rest.IndexOf('=');
        ConfigEntryBase entry = Entry(equals < 0 ? rest : rest.Substring(0, equals));
        // Without "=", the entry is only printed. With it, the text goes through the entry's own
        // serialized-value parsing before being read back.
        if (equals >= 0) entry.SetSerializedValue(rest.Substring(equals + 1).Trim());
        Print(entry.Definition.Section + "/" + entry.Definition.Key + " = " + entry.GetSerializedValue());
    }

    // button Section/Key|LABEL: draws the entry's custom drawer and clicks the button with that label
    private void ConfigButton(string first, string tail)
    {
        string all = (first + " " + tail).Trim();
        int bar = all.IndexOf('|');
        if (bar < 0) throw new ArgumentException("expected Section/Key|Label");
        ConfigEntryBase entry = Entry(all.Substring(0, bar));
        // The drawer is taken from the first description tag object that has a public field named
        // CustomDrawer, read through reflection as an Action<ConfigEntryBase>.
        object attributes = entry.Description.Tags.FirstOrDefault(t => t != null && t.GetType().GetField("CustomDrawer") != null);
        var drawer = attributes?.GetType().GetField("CustomDrawer").GetValue(attributes) as Action<ConfigEntryBase>;
        if (drawer == null) throw new ArgumentException("no custom drawer on " + all.Substring(0, bar));
        // Drawn is cleared and the label queued before the drawer runs, so the printed list holds
        // only this draw. The matching button reports a click within this single pass.
        GUILayout.Drawn.Clear();
        GUILayout.Click(all.Substring(bar + 1).Trim());
        drawer(entry);
        Print("drawn: " + string.Join(" | ", GUILayout.Drawn));
    }

    /// <summary>Prints a piece's container name, grid, items, visible display stages and ZDO values.</summary>
    public void Show(string name)
    {
        GameObject go = Piece(name);
        Container container = go.GetComponent<Container>();
        // Container details are printed only when the piece has a Container. Stages and ZDO values
        // are printed for any piece.
        if (container)
        {
            Inventory inventory = container.GetInventory();
            Print("container: " + Localization.instance.Localize(container.m_name) + ", grid " + inventory.GetWidth() + "x" + inventory.GetHeight());
            Print("items: " + Items(inventory));
        }
        Print("stages: " + Stages(go));
        ZNetView view = go.GetComponent<ZNetView>();
        foreach (KeyValuePair<string, object> value in view.GetZDO().GetAllValues())
            Print("zdo " + value.Key + " = " + (value.Value is byte[] bytes ? bytes.Length + " bytes" : Convert.ToString(value.Value, CultureInfo.InvariantCulture)));
    }

    private static string Items(Inventory inventory) =>
        inventory.NrOfItems() == 0 ? "(empty)" : string.Join(", ", inventory.GetAllItems().Select(i => Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack + " @" + i.m_gridPos.x + "," + i.m_gridPos.y));

    /// <summary>Visible display stages out of all: the storage's pile stages or the older pile's stack meshes.</summary>
    public static string Stages(GameObject go)
    {
        foreach (MonoBehaviour behaviour in go.GetComponents<MonoBehaviour>())
        {
            // Each behaviour is checked for a private instance field "piles", then a public
            // "stackMeshes". Entries may be Components or GameObjects, and both are reduced to
            // GameObjects.
            FieldInfo field = behaviour.GetType().GetField("piles", BindingFlags.Instance | BindingFlags.NonPublic) ?? behaviour.GetType().GetField("stackMeshes");
            if (field == null) continue;
            var stages = ((System.Collections.IEnumerable)field.GetValue(behaviour)).Cast<Object>().Select(o => o is Component c ? c.gameObject : (GameObject)o).ToList();
            // The first behaviour with a non-empty list decides the result, such as "3 / 10".
            // Destroyed or inactive entries count in the total but not as visible.
            if (stages.Count > 0) return stages.Count(s => s && s.activeInHierarchy) + " / " + stages.Count;
        }
        return "none";
    }

    private static IEnumerable<Transform> Open()
    {
        // Only top-level canvases are walked, meaning those with no canvas above them, so a nested
        // canvas's children are not yielded twice. Inactive objects are not visited.
        foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>())
            if (canvas.transform.parent == null || !canvas.transform.parent.GetComponentInParent<Canvas>())
                foreach (Transform t in canvas.GetComponentsInChildren<Transform>()) yield return t;
    }

    /// <summary>
    /// The caption is the first non-empty Text under the control, or "" when there is none.
    /// </summary>
    private static string Caption(Component control) => control.GetComponentsInChildren<Text>().Select(t => t.text).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "";

    /// <summary>Prints the open window's texts and controls in hierarchy order.</summary>
    private void Window()
    {
        int count = 0;
        foreach (Transform t in Open())
        {
            string line = null;
            // Each transform gives at most one line, checked in this order: button, toggle,
            // slider, field, dropdown, plain text.
            if (t.GetComponent<Button>() is Button b) line = "[button] " + Caption(b);
            else if (t.GetComponent<Toggle>() is Toggle toggle) line = "[toggle " + (toggle.isOn ? "on" : "off") + "] " + Caption(toggle);
            else if (t.GetComponent<Slider>() is Slider slider) line = "[slider] " + slider.value.ToString("0.###", CultureInfo.InvariantCulture);
            else if (t.GetComponent<InputField>() is InputField field) line = "[field] " + field.text;
            else if (t.GetComponent<Dropdown>() is Dropdown dropdown) line = "[dropdown] " + (dropdown.options.Count > dropdown.value ? dropdown.options[dropdown.value].text : "");
            else if (t.GetComponent<Text>() is Text text && !string.IsNullOrEmpty(text.text) && !t.GetComponentInParent<Selectable>()) line = text.text.Replace("\n", " / ");
            if (line != null) { Print(line); count++; }
        }
        if (count == 0) Print("(no window open)");
    }

    private static T Control<T>(string label) where T : Component
    {
        int hash = label.LastIndexOf(" #", StringComparison.Ordinal);
        // A numeric " #n" suffix picks the nth match: "Save #2" searches for "Save" and takes the
        // second one. A non-numeric suffix stays part of the label, and n stays 1.
        int nth = hash > 0 && int.TryParse(label.Substring(hash + 2), out int n) ? n : 1;
        if (hash > 0 && nth > 0) label = label.Substring(0, hash);
        // The first pass matches controls by their own caption text.
        var found = Open().Select(t => t.GetComponent<T>()).Where(c => c && Caption(c) == label).ToList();
        if (found.Count >= nth) return found[nth - 1];
        // A control without a caption is found by the label beside it in its row: the first such
        // control after the label, so a row with several labelled controls reaches each one.
        var beside = Open().Select(t => t.GetComponent<Text>()).Where(x => x && x.text == label && x.transform.parent)
            .Select(x => Enumerable.Range(x.transform.GetSiblingIndex() + 1, x.transform.parent.childCount - x.transform.GetSiblingIndex() - 1)
                .Select(i => x.transform.parent.GetChild(i).GetComponentInChildren<T>()).FirstOrDefault(c => c) ?? x.transform.parent.GetComponentInChildren<T>())
            .Where(c => c).ToList();
        // When no later sibling in the row holds the control, any matching control under the row's
        // parent is used instead.
        return beside.Count >= nth ? beside[nth - 1] : throw new ArgumentException("no control labelled " + label);
    }

    // click LABEL[ #n]: clicks a button or flips a toggle
    private void Click(string label)
    {
        Button button = null;
        // A missing button is not an error here; a toggle with the label is tried next. If neither
        // exists, Control<Toggle> throws and Execute prints the message.
        try { button = Control<Button>(label); } catch (ArgumentException) { }
        if (button) { button.onClick.Invoke(); Print("clicked " + label); return; }
        Toggle toggle = Control<Toggle>(label);
        // Setting isOn raises the toggle's onValueChanged, as a click in the window would.
        toggle.isOn = !toggle.isOn;
        Print(label + " " + (toggle.isOn ? "on" : "off"));
    }

    // set LABEL = VALUE: sets the slider, field or dropdown in the labelled row
    private void SetControl(string rest)
    {
        int equals = rest.IndexOf('=');
        if (equals < 0) throw new ArgumentException("expected Label = value");
        string label = rest.Substring(0, equals).Trim(), value = rest.Substring(equals + 1).Trim();
        Component control = null;
        // The kinds are tried in order (slider, field, dropdown), and the first one found under
        // the label is used.
        foreach (Func<string, Component> find in new Func<string, Component>[] { l => Control<Slider>(l), l => Control<InputField>(l), l => Control<Dropdown>(l) })
        {
            try { control = find(label); break; } catch (ArgumentException) { }
        }
        switch (control)
        {
            case Slider slider: slider.value = Float(value); break;
            case InputField field: field.text = value; field.DeactivateInputField(); break;
            case Dropdown dropdown:
                int index = dropdown.options.FindIndex(o => o.text == value);
                // The value is matched against option text first and otherwise parsed as an index,
                // so "Medium" and "2" both work. A non-number that matches no option throws a
                // FormatException.
                dropdown.value = index >= 0 ? index : int.Parse(value, CultureInfo.InvariantCulture);
                EngineHost.Frame();
                break;
            default: throw new ArgumentException("no slider, field or dropdown labelled " + label);
        }
        // The printed value is the text given in the script, not the value the control ended up
        // holding.
        Print(label + " set to " + value);
    }

    // saved NAME ITEM N: writes the piece's saved contents (ZDO "items") as one stack of ITEM, an id the game may not know
    private void Saved(string name, string itemId, int stack)
    {
        GameObject go = Piece(name);
        var pkg = new ZPackage();
        // The package holds the item data version, an item count of one, the stable hash of the id
        // and the item's saved fields. Only the stack size is set on the item.
        pkg.Write((int)ItemDrop.ItemData.CurrentVersion);
        pkg.Write((ushort)1);
        // The id is only hashed, so any string can be written, whether or not an item prefab has
        // that name.
        pkg.Write(itemId.GetStableHashCode());
        new ItemDrop.ItemData { m_stack = stack }.Save(pkg);
        go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        Print("saved contents of " + name + " written: " + itemId + " x" + stack);
    }

    private void Remove(string name)
    {
        GameObject go = Piece(name);
        // The hover target is set first so RemovePiece acts on this piece. A frame then runs
        // before the result is printed.
        GameHost.SetHover(go);
        bool removed = Player.m_localPlayer.RemovePiece();
        EngineHost.Frame();
        Print(removed ? "removed " + name : "not removed " + name);
    }
}

// Stand-in for Jotunn: piece and requirement configs, piece table / category names and the configuration-manager attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public static partial class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static partial class PieceCategories
    {
        public const string Misc = "Misc";
    }

    /// <summary>Options for the configuration manager, found in a ConfigDescription's Tags.</summary>
    public sealed partial class ConfigurationManagerAttributes
    {
        public string DispName;
        public int? Order;
        public bool? IsAdminOnly;
        public bool? ReadOnly;
        public bool? Browsable;
        public bool? IsAdvanced;
        public Action<ConfigEntryBase> CustomDrawer;
    }

    /// <summary>One build resource: item prefab name, amount, amount per level, refunded or not.</summary>
    public partial class RequirementConfig
    {
        public string Item { get; set; } = "";
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        /// <summary>The game's requirement, its m_resItem being the item prefab's ItemDrop (null when the item is unknown).</summary>
        public Piece.Requirement GetRequirement()
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Item) : null;
            if (!prefab) prefab = PrefabManager.Instance.GetPrefab(Item);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) return null;
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    /// <summary>What a piece is called, where it is listed and what it costs; Apply writes it into the prefab's Piece.</summary>
    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; } = "";
        public string Category { get; set; } = "";
        public string Usage { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement != null) Requirements = Requirements.Append(requirement).ToArray();
        }

        /// <summary>Requirements whose item is not known to the game are left out with a warning.</summary>
        public Piece.Requirement[] GetRequirements()
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig config in Requirements)
            {
                Piece.Requirement requirement = config?.GetRequirement();
                if (requirement != null) list.Add(requirement);
                else if (config != null) Logger.LogWarning("Requirement item '" + config.Item + "' is not known; left out.");
            }
            return list.ToArray();
        }

        public void Apply(GameObject prefab)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece)
            {
                Logger.LogWarning("PieceConfig.Apply: " + (prefab ? prefab.name : "null") + " has no Piece.");
                return;
            }
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon) piece.m_icon = Icon;
            if (!string.IsNullOrEmpty(Category)) piece.m_category = PieceManager.Instance.GetPieceCategory(Category);
            piece.m_resources = GetRequirements();
        }
    }
}

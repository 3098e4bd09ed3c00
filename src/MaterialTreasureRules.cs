/*
 * Defines the fixed list of treasure item ids, a default wealth weight for each, and the
 * thresholds that turn a wealth total into a tier. Count tallies matching entries from any
 * sequence into per-id totals, Wealth multiplies those totals by a weight function and sums them,
 * and Tier maps the sum to the number of Milestones reached. Every sum and product saturates at
 * long.MaxValue instead of wrapping. Presence and Copies derive a presence key and per-item copy
 * counts from the same ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Treasure item ids, their default wealth weights, and the wealth tiers built from them.
    /// </summary>
    internal static class MaterialTreasureRules
    {
        internal const string Group = "Coins";
        /// <summary>
        /// Order matters: Wealth walks ids in this order, and Presence emits one character per
        /// entry, so inserting or reordering entries changes every presence key.
        /// </summary>
        internal static readonly string[] Items =
        {
            Group, "Amber", "AmberPearl", "Ruby", "SilverNecklace", "Gold", "Silver",
            "GemstoneBlue", "GemstoneGreen", "GemstoneRed", "AncientCoin", "AncientGemstoneBlack", "AncientGemstoneGreen",
            "AncientGemstoneOrange", "AncientGemstonePurple", "chest_hildir1", "chest_hildir2", "chest_hildir3"
        };
        /// <summary>
        /// Ascending thresholds; Tier counts how many are reached, so it returns a value from 0 to
        /// 12.
        /// </summary>
        internal static readonly long[] Milestones = { 1, 25, 100, 250, 500, 1000, 2500, 5000, 10000, 20000, 35000, 50000 };

        internal static bool Contains(string id) { return Array.IndexOf(Items, id) >= 0; }
        internal static bool DedicatedGem(string id) { return id == "GemstoneBlue" || id == "GemstoneGreen" || id == "GemstoneRed"; }
        internal static bool Chest(string id) { return id == "chest_hildir1" || id == "chest_hildir2" || id == "chest_hildir3"; }
        /// <summary>
        /// Ids not listed fall through to 0, which makes Wealth add nothing for them.
        /// </summary>
        internal static long DefaultWeight(string id)
        {
            switch (id)
            {
                case Group: return 1;        // coin count itself is the 1x baseline
                case "Amber": return 5;
                case "AmberPearl": return 10;
                case "Ruby": return 20;
                case "SilverNecklace": return 30;
                case "AncientCoin": return 10;
                case "AncientGemstoneGreen": return 55;
                case "AncientGemstoneOrange": return 95;
                case "AncientGemstonePurple": return 135;
                case "AncientGemstoneBlack": return 175;
                case "Silver": return 25;
                case "Gold": return 50;
                case "GemstoneRed":
                case "GemstoneBlue":
                case "GemstoneGreen": return 100;
                case "chest_hildir1":
                case "chest_hildir2":
                case "chest_hildir3": return 250;
                default: return 0;
            }
        }

        /// <summary>
        /// Keys are compared ordinally. A null sequence gives an empty dictionary. Entries with ids
        /// outside Items, or with zero or negative quantities, are skipped, so only positive totals
        /// are stored. Repeated ids accumulate; for example, Amber stacks of 3 and 4 give Amber =
        /// 7.
        /// </summary>
        internal static Dictionary<string, long> Count<T>(IEnumerable<T> items, Func<T, string> id, Func<T, int> quantity)
        {
            var result = new Dictionary<string, long>(StringComparer.Ordinal);
            if (items == null) return result;
            foreach (T item in items)
            {
                string key = id(item);
                int amount = quantity(item);
                if (!Contains(key) || amount <= 0) continue;
                // For a new key TryGetValue leaves existing at 0, so the first stack starts the
                // total from zero.
                long existing; result.TryGetValue(key, out existing);
                result[key] = Add(existing, amount);
            }
            return result;
        }

        /// <summary>
        /// Saturating add: a non-positive b leaves a unchanged, and a sum that would pass
        /// long.MaxValue is clamped to it.
        /// </summary>
        internal static long Add(long a, long b)
        {
            if (b <= 0) return a;
            return a > long.MaxValue - b ? long.MaxValue : a + b;
        }

        /// <summary>
        /// Missing or non-positive counts are skipped, and negative weights count as zero. Overflow
        /// is avoided by comparing count with long.MaxValue / w before multiplying. Example with
        /// the default weights: 40 coins and 2 Gold give 40×1 + 2×50 = 140.
        /// </summary>
        internal static long Wealth(IDictionary<string, long> counts, Func<string, long> weight)
        {
            long wealth = 0;
            foreach (string id in Items)
            {
                long count;
                if (!counts.TryGetValue(id, out count) || count <= 0) continue;
                long w = Math.Max(0, weight(id));
                long product = w == 0 ? 0 : (count > long.MaxValue / w ? long.MaxValue : count * w);
                wealth = Add(wealth, product);
            }
            return wealth;
        }

        /// <summary>
        /// Example: wealth 140 passes 1, 25 and 100 but not 250, giving tier 3. Wealth 0 gives tier
        /// 0, and anything at or above 50000 gives 12.
        /// </summary>
        internal static int Tier(long wealth)
        {
            int tier = 0;
            while (tier < Milestones.Length && wealth >= Milestones[tier]) tier++;
            return tier;
        }

        /// <summary>
        /// Builds one character per entry of Items, in list order, '1' where the count is positive.
        /// For example, only Coins and Ruby present gives 1001 followed by fourteen 0s.
        /// </summary>
        internal static string Presence(IDictionary<string, long> counts)
        {
            string key = "";
            foreach (string id in Items)
            {
                long count;
                key += counts.TryGetValue(id, out count) && count > 0 ? "1" : "0";
            }
            return key;
        }

        /// <summary>
        /// Chests, AmberPearl and SilverNecklace yield 1. The three dedicated gems and any id
        /// starting with AncientGemstone yield 3. Everything else, including Coins and ids outside
        /// Items, yields 2.
        /// </summary>
        internal static int Copies(string id)
        {
            if (Chest(id) || id == "AmberPearl" || id == "SilverNecklace") return 1;
            if (DedicatedGem(id) || id.StartsWith("AncientGemstone", StringComparison.Ordinal)) return 3;
            return 2;
        }
    }
}

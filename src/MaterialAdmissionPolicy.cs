/*
 * Decides which group an item belongs to, and whether it may be added to a storage given the
 * storage's assigned group and current contents. Group maps an id to Components, a catalogue group
 * or a mixed group name. ContentsGroup folds the contents into one group and flags disagreement,
 * with special cases that let boss items, treasures and component items share an assignment.
 * Allows combines these with validation, deposit blocks and the extra-item rules.
 */
namespace DynamicStorageMaterials
{
    internal static class MaterialAdmissionPolicy
    {
        internal const string Components = "Components";
        /// <summary>
        /// The cogwheel is listed as a component, but Group sends it to its catalogue group, so it
        /// joins Components only through ContentsGroup's component rule.
        /// </summary>
        internal const string Cog = "CharredCogwheel";
        internal static readonly string[] ComponentItems =
        {
            "MechanicalSpring", "BronzeNails", "IronNails", "Hook",
            Cog, "DvergrNeedle", "SharpeningStone", "ShieldCore"
        };
        /// <summary>
        /// A mixed group is Components or any name the catalogue knows members for.
        /// </summary>
        internal static bool IsMixed(string group)
        {
            return group == Components
                || MaterialExpansionCatalog.Members(group) != null;
        }
        internal static string[] Members(string group)
        {
            return group == Components ? ComponentItems
                : MaterialExpansionCatalog.Members(group);
        }
        internal static bool IsComponent(string id)
        {
            return System.Array.IndexOf(ComponentItems, id) >= 0;
        }
        /// <summary>
        /// A mixed group name maps to itself, so an assignment can be passed in as well as an item
        /// id.
        /// </summary>
        internal static string Group(string id)
        {
            id = MaterialDisplayScope.Canonical(id);
            if (IsMixed(id))
                return id;
            return IsComponent(id) && id != Cog
                ? Components : MaterialExpansionCatalog.Group(id);
        }
        internal static string ContentsGroup(
            System.Collections.Generic.IEnumerable<string> ids,
            out bool conflict, string assignment = "")
        {
            string result = "";
            // components, treasures and bosses stay true only while every id qualifies; component
            // turns true when any id groups as Components.
            bool components = true, component = false, treasures = true;
            bool bosses = true;
            conflict = false;
            foreach (string id in ids)
            {
                // An empty id counts as a conflict and disables every all-items override below.
                if (string.IsNullOrEmpty(id))
                {
                    conflict = true;
                    components = false;
                    treasures = false;
                    bosses = false;
                    continue;
                }
                string group = Group(id);
                components &= IsComponent(id);
                treasures &= MaterialTreasureRules.Contains(id);
                bosses &= System.Array.IndexOf(MaterialExpansionCatalog.BossItems,
                    id) >= 0;
                component |= group == Components;
                if (result.Length == 0)
                    result = group;
                else if (!string.Equals(result, group,
                        System.StringComparison.Ordinal))
                    conflict = true;
            }
            // Overrides apply only once a group was found: all boss items under a Boss Rewards
            // assignment, all treasures under Coins, or all component items when assigned
            // Components or when one already groups there. Each override clears the conflict.
            // Example: MechanicalSpring plus CharredCogwheel resolves to Components.
            if (result.Length > 0 && bosses && Group(assignment) == "Boss Rewards")
            {
                conflict = false;
                return "Boss Rewards";
            }
            if (result.Length > 0 && treasures && Group(assignment) == "Coins")
            {
                conflict = false;
                return "Coins";
            }
            if (result.Length > 0 && components
                && (Group(assignment) == Components || component))
            {
                conflict = false;
                return Components;
            }
            return result;
        }
        /// <summary>
        /// Rejects unless observed is true, the id is non-empty and validated, and no deposit block
        /// applies.
        /// </summary>
        internal static bool Allows(string id,
            System.Collections.Generic.ISet<string> validated, bool observed,
            string assignment,
            System.Collections.Generic.IEnumerable<string> contents,
            System.Collections.Generic.IEnumerable<string> extraGroups = null)
        {
            if (!observed || string.IsNullOrEmpty(id) || !validated.Contains(id)
                || MaterialDisplayScope.BlocksDeposit(id, assignment))
                return false;
            assignment = Group(assignment);
            // With extra groups and an assignment, every existing item and the new id must be
            // included by the extra-item rules, and the group comparison below is skipped.
            if (assignment.Length > 0 && extraGroups != null)
            {
                foreach (string value in contents)
                {
                    if (string.IsNullOrEmpty(value)
                        || !validated.Contains(value)
                        || !MaterialExtraItems.Includes(assignment, extraGroups,
                            value))
                        return false;
                }
                return MaterialExtraItems.Includes(assignment, extraGroups, id);
            }
            var existing = new System.Collections.Generic.List<string>();
            foreach (string value in contents)
            {
                if (string.IsNullOrEmpty(value) || !validated.Contains(value))
                    return false;
                existing.Add(value);
            }
            bool conflict;
            string group = ContentsGroup(existing, out conflict, assignment);
            if (conflict)
                return false;
            // Contents that resolve to a group other than the assignment refuse further deposits.
            if (group.Length > 0 && assignment.Length > 0 && group != assignment)
                return false;
            // An empty, unassigned storage accepts anything. Otherwise the item must match the
            // contents' group, or the assignment when the storage is empty.
            string effective = group.Length > 0 ? group : assignment;
            return effective.Length == 0
                || MaterialExtraItems.Matches(effective, id);
        }
    }
}

/*
 * Parses, normalizes and tests the comma-separated list of extra item groups that a storage
 * accepts on top of its assignment. TryRead and Write both pass entries through
 * MaterialAdmissionPolicy.Group, remove duplicates and sort ordinally, so a written list reads
 * back in the same form. Matches is the base test that Includes, ContentsMatch and CanAdd build
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using Object=UnityEngine.Object;
namespace DynamicStorageMaterials;
internal static class MaterialExtraItems
{
    internal const string Key="DSM.Storage.ExtraAllowedItems";
    internal const int MaximumEntries=128;
    /// <summary>
    /// Null or empty input gives an empty list and true. One malformed entry rejects the whole
    /// string and leaves the list empty, never partly filled.
    /// </summary>
    internal static bool TryRead(string saved,out string[] groups)
    {
        groups=Array.Empty<string>();
        if(string.IsNullOrEmpty(saved))return true;
        if(saved.Length>16512)return false;
        string[] parts=saved.Split(',');
        // Each entry must be non-empty, at most 128 characters, free of leading or trailing
        // whitespace and free of control characters, and there may be at most 128 entries.
        if(parts.Length>MaximumEntries||
            parts.Any(x=>x.Length==0||x.Length>MaximumEntries||x!=x.Trim()||x.Any(char.IsControl)))
            return false;
        groups=parts.Select(MaterialAdmissionPolicy.Group).Distinct(StringComparer.Ordinal)
            .OrderBy(x=>x,StringComparer.Ordinal).ToArray();
        return true;
    }
    internal static string Write(IEnumerable<string> groups)=>
        string.Join(",",groups.Select(MaterialAdmissionPolicy.Group).Distinct(StringComparer.Ordinal)
            .OrderBy(x=>x,StringComparer.Ordinal));
    /// <summary>
    /// A plain group matches when both normalized forms are equal. A mixed group matches only ids
    /// that appear exactly in its member list.
    /// </summary>
    internal static bool Matches(string group,string id)
    {
        if(string.IsNullOrEmpty(group)||string.IsNullOrEmpty(id))return false;
        group=MaterialAdmissionPolicy.Group(group);
        return !MaterialAdmissionPolicy.IsMixed(group)
            ? string.Equals(group,MaterialAdmissionPolicy.Group(id),StringComparison.Ordinal)
            : Array.IndexOf(MaterialAdmissionPolicy.Members(group),id)>=0;
    }
    internal static bool Includes(string assignment,IEnumerable<string> extras,string id)=>
        Matches(assignment,id)||extras!=null&&extras.Any(group=>Matches(group,id));
    /// <summary>
    /// An empty contents list passes whenever an assignment is set.
    /// </summary>
    internal static bool ContentsMatch(string assignment,IEnumerable<string> extras,IEnumerable<string> contents)=>
        !string.IsNullOrEmpty(assignment)&&contents.All(id=>Includes(assignment,extras,id));
    internal static bool Supported(string group,ISet<string> validated)=>
        !MaterialAdmissionPolicy.IsMixed(group)
            ? validated.Contains(group)
            : MaterialAdmissionPolicy.Members(group).Any(validated.Contains);
    /// <summary>
    /// Refuses groups that would add nothing new: a plain group the assignment or current extras
    /// already include, or a mixed group whose every member is already covered. TryRead applies the
    /// same per-entry checks as it does to a saved list.
    /// </summary>
    internal static bool CanAdd(string group,string assignment,string[] extras,ISet<string> validated)=>
        !string.IsNullOrEmpty(assignment)&&!string.IsNullOrEmpty(group)&&
        MaterialDisplayScope.Selectable(assignment)&&MaterialDisplayScope.Selectable(group)&&
        TryRead(group,out _)&&Supported(group,validated)&&extras.Length<MaximumEntries&&
        !extras.Contains(group,StringComparer.Ordinal)&&
        !(MaterialAdmissionPolicy.IsMixed(group)
            ? MaterialAdmissionPolicy.Members(group).All(id=>Includes(assignment,extras,id))
            : Includes(assignment,extras,group));
}

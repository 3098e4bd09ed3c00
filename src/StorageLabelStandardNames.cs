/*
 * Keeps a case-insensitive set of standard material and item display names, so label text can be
 * tested against them. The set is rebuilt whenever the ObjectDB, the Localization instance, the
 * catalog revision, the item count or the localized wood name changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMaterials;
static class StorageLabelStandardNames {
    static readonly HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
    static ObjectDB? database;
    static Localization? localization;
    static int revision = -1, itemCount = -1;
    static string? languageSample;
    /// <summary>
    /// The localized "$item_wood" sample detects a language switch. Text is trimmed before lookup,
    /// and blank text is never a match.
    /// </summary>
    internal static bool Contains(string? text){var db=ObjectDB.instance;var loc=Localization.instance;int count=db?db.m_items.Count:0;string sample=loc!=null?loc.Localize("$item_wood"):"";if(database!=db||localization!=loc||revision!=MaterialTrialCatalog.Revision||itemCount!=count||languageSample!=sample){names.Clear();foreach(string p in MaterialTrialCatalog.Requested){Add(MaterialItemNames.Fallback(p));Add(MaterialTrialCatalog.Name(p));}Add("Components");if(db!=null)foreach(var o in db.m_items){var d=o?o.GetComponent<ItemDrop>():null;var s=d?d.m_itemData?.m_shared:null;var n=s?.m_name;if(loc!=null&&!string.IsNullOrEmpty(n))Add(loc.Localize(n));}database=db;localization=loc;revision=MaterialTrialCatalog.Revision;itemCount=count;languageSample=sample;}return !string.IsNullOrWhiteSpace(text)&&names.Contains(text.Trim());}
    /// <summary>
    /// Skips strings starting with "$", which are tokens that were never localized.
    /// </summary>
    static void Add(string v){if(!string.IsNullOrWhiteSpace(v)&&!v.StartsWith("$"))names.Add(v.Trim());}
}

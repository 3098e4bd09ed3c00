/*
 * Provides a one-time CSV census of live ObjectDB items, a per-group selection of previewed
 * special items, the config entries that drive that selection, and display names for those items.
 * Export cross-references recipe and build-piece requirements against each item and labels it from
 * the trial catalogue's validated and requested sets. Bind creates one bool entry per group
 * member, and Apply copies the entries into a MaterialSpecialItemPreview, which accepts only ids
 * that Members lists for the group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
namespace DynamicStorageMaterials{
internal static class MaterialsItemCensus{
 static bool exported;internal static readonly HashSet<string>ApprovedLater=new HashSet<string>("LeatherScraps Chain WolfFang Chitin SerpentScale Root Tar LinenThread JuteRed JuteBlue WolfClaw WolfHairBundle Eitr Carapace Mandible Wisp CharredBone CharredCogwheel MorgenHeart MorgenSinew BonemawSerpentScale BonemawSerpentTooth GemstoneBlue GemstoneGreen GemstoneRed MoltenCore ProustitePowder FrozenFuel MemorialCoal OozeMork FaderEmber NornThread Leatherstraps MooseSinew MoleClaws ElakingHairBundle WrithanRoots OrbFrostFire OrbThunderBlood Hook CeramicPlate CelestialFeather CharcoalResin GiantBloodSack".Split(' '),StringComparer.Ordinal);
 static readonly HashSet<string>Legacy=new HashSet<string>(new[]{"Flint","Obsidian","Resin","GreydwarfEye","SurtlingCore","Crystal","FreezeGland","Needle","Softtissue","BlackCore","SulfurStone","Ice","FrostCore"},StringComparer.Ordinal);
 internal static void Export(){
  // Returns early until ObjectDB has items. exported is set only after a successful write, so a
  // failed export is retried on the next call.
  if(exported||!ObjectDB.instance||ObjectDB.instance.m_items.Count==0)return;
  // Maps each resource item name to the recipes that consume it, skipping null recipes, missing
  // resource arrays and requirements without an item.
  try{var recipeUses=new Dictionary<string,HashSet<string>>(StringComparer.Ordinal);foreach(var r in ObjectDB.instance.m_recipes)if(r&&r.m_resources!=null)foreach(var req in r.m_resources)if(req?.m_resItem)Add(recipeUses,req.m_resItem.name,r.name);
  // Builds the same map for build pieces from scene prefabs that carry a Piece. Without ZNetScene,
  // every BuildUses field stays empty.
  var building=new Dictionary<string,HashSet<string>>(StringComparer.Ordinal);if(ZNetScene.instance)foreach(var go in ZNetScene.instance.m_prefabs){var piece=go?go.GetComponent<Piece>():null;if(piece&&piece.m_resources!=null)foreach(var req in piece.m_resources)if(req?.m_resItem)Add(building,req.m_resItem.name,go.name);}
  var csv=new StringBuilder("PrefabId,DisplayName,ItemType,MaxStack,Icon,StaticRenderers,SkinnedRenderers,RecipeUses,BuildUses,Decision,Reason\n");
  // Items lacking an ItemDrop or shared data are skipped. Validated takes precedence over
  // Requested, and anything in neither set is marked for review.
  foreach(var go in ObjectDB.instance.m_items.Where(p=>p).OrderBy(p=>p.name,StringComparer.Ordinal)){var drop=go.GetComponent<ItemDrop>();if(!drop||drop.m_itemData?.m_shared==null)continue;var s=drop.m_itemData.m_shared;string id=go.name;string dec=MaterialTrialCatalog.Validated.Contains(id)?"SUPPORTED":MaterialTrialCatalog.Requested.Contains(id)?"MISSING/INVALID":"OUTSIDE CATALOGUE / REVIEW";
  string reason=dec=="SUPPORTED"?"Exact live ObjectDB item; all three styles available; runtime transfer and visual tests pending":dec=="MISSING/INVALID"?"Explicit approved ID disabled because live validation failed":"See approved coverage audit; no admission inferred from broad item type";
  // Each field passes through Quote, so names containing commas or quotes stay in one column. Icon
  // is YES only when the first icon is set.
  csv.AppendLine(string.Join(",",new[]{id,Localization.instance.Localize(s.m_name),s.m_itemType.ToString(),s.m_maxStackSize.ToString(),s.m_icons!=null&&s.m_icons.Length>0&&s.m_icons[0]?"YES":"NO",go.GetComponentsInChildren<MeshRenderer>(true).Length.ToString(),go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length.ToString(),Uses(recipeUses,id),Uses(building,id),dec,reason}.Select(Quote)));}
  // The UTC timestamp gives each export its own file, and UTF-8 is written without a byte-order
  // mark.
  string path=Path.Combine(Paths.ConfigPath,"DynamicStorageMaterials_ObjectDB_2.0.2_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+".csv");File.WriteAllText(path,csv.ToString(),new UTF8Encoding(false));exported=true;if(MaterialLogging.DebugEnabled)Jotunn.Logger.LogInfo("Materials live item census written: "+path+". Biome/ownership and runtime catalogue tests require review before future batches.");}
  catch(Exception ex){Jotunn.Logger.LogError("Materials item census export failed: "+ex.Message);}}
 static void Add(Dictionary<string,HashSet<string>>map,string id,string use){HashSet<string>set;if(!map.TryGetValue(id,out set))map[id]=set=new HashSet<string>(StringComparer.Ordinal);set.Add(use);}
 /// <summary>
 /// Returns the uses sorted ordinally and joined with semicolons, or an empty string for an id with
 /// none.
 /// </summary>
 static string Uses(Dictionary<string,HashSet<string>>map,string id){HashSet<string>set;return map.TryGetValue(id,out set)?string.Join(";",set.OrderBy(s=>s,StringComparer.Ordinal)):"";}
 /// <summary>
 /// Wraps the value in double quotes and doubles any inner quotes, so a"b becomes "a""b". A null
 /// value gives an empty quoted field.
 /// </summary>
 static string Quote(string value){return "\""+(value??"").Replace("\"","\"\"")+"\"";}
}
internal sealed class MaterialSpecialItemPreview{
 string group;readonly HashSet<string>selected=new HashSet<string>(StringComparer.Ordinal);
 /// <summary>
 /// Only Boss Rewards and Vendor Items have members, with vendor items filtered by VendorVisible.
 /// Any other value yields an empty array, which Supports treats as unsupported.
 /// </summary>
 internal static string[] Members(string value){if(value=="Boss Rewards")return MaterialExpansionCatalog.BossItems;if(value=="Vendor Items")return MaterialExpansionCatalog.VendorItems.Where(MaterialDisplayScope.VendorVisible).ToArray();return Array.Empty<string>();}
 internal static bool Supports(string value){return Members(value).Length>0;}
 /// <summary>
 /// Switching group clears the selection, so only one group is previewed at a time.
 /// </summary>
 internal void Align(string value){if(group==value)return;selected.Clear();group=value;}internal bool Active(string value){return group==value&&selected.Count>0;}internal bool Selected(string value,string id){return group==value&&selected.Contains(id??"");}
 /// <summary>
 /// Ids outside the group's members are rejected. Otherwise the result says whether the set
 /// changed, so adding an already selected id returns false.
 /// </summary>
 internal bool Select(string value,string id,bool enabled){Align(value);if(Array.IndexOf(Members(value),id)<0)return false;return enabled?selected.Add(id):selected.Remove(id);}internal bool Clear(){bool changed=selected.Count>0;selected.Clear();group=null;return changed;}
 /// <summary>
 /// Returns actual itself unless a Coins selection is active, and then returns a copy in which
 /// every selected id has at least 1. Example: {Ruby:0} with Ruby selected gives {Ruby:1}, while
 /// Ruby:5 stays 5.
 /// </summary>
 internal Dictionary<string,long>TreasureMembers(Dictionary<string,long>actual){if(!Active("Coins"))return actual;var result=new Dictionary<string,long>(actual,StringComparer.Ordinal);foreach(var id in selected)if(!result.TryGetValue(id,out long value)||value<=0)result[id]=1L;return result;}
 /// <summary>
 /// The prefix is the stage-0 name minus its last character, and a stage with that prefix counts
 /// when its numeric suffix is in [0, Limit(value)). For example, with a stage-0 name of ABC0,
 /// stage ABC3 gives index 3. The first selected id whose prefix matches decides the result.
 /// </summary>
 internal bool BossStage(string value,string stage){if(!Active(value)||!MaterialBossDisplayRules.IsGroup(value)||stage==null)return false;foreach(string id in selected){string prefix=MaterialBossDisplayRules.Stage(id,0);prefix=prefix.Substring(0,prefix.Length-1);int index;if(stage.StartsWith(prefix,StringComparison.Ordinal)&&int.TryParse(stage.Substring(prefix.Length),out index))return index>=0&&index<MaterialBossDisplayRules.Limit(value);}return false;}
}
internal static class MaterialSpecialPreviewSettings{
 static readonly Dictionary<string,Dictionary<string,ConfigEntry<bool>>>entries=new Dictionary<string,Dictionary<string,ConfigEntry<bool>>>(StringComparer.Ordinal);
 /// <summary>
 /// Order counts down from 200 so entries follow member order. Value is forced to false after Bind,
 /// so every preview starts Off whatever was saved, and rebinding replaces the group's whole
 /// dictionary.
 /// </summary>
 internal static void Bind(ConfigFile config,string group){if(!MaterialSpecialItemPreview.Supports(group))return;var list=new Dictionary<string,ConfigEntry<bool>>(StringComparer.Ordinal);int order=200;foreach(string id in MaterialSpecialItemPreview.Members(group)){string label=MaterialSpecialPreviewNames.Name(id);var entry=config.Bind(MaterialItemNames.Section(group),"Preview "+label,false,new ConfigDescription("Temporary client-local tuning preview for "+MaterialItemNames.Fallback(id)+" ("+id+"). On reveals this type while Live configuration tuning is enabled, including empty assigned storage. Off follows real stored contents. Applies to this group's Pile, Crate and Barrel. Resets Off on game/plugin restart; disable Live configuration tuning to end all previews. No stored items, quantities, wealth, labels, quests or saved piece appearances change.",null,new ConfigurationManagerAttributes{DispName="Preview "+MaterialItemNames.Fallback(id),Order=order--,IsAdvanced=false}));entry.Value=false;list.Add(id,entry);}entries[group]=list;}
 /// <summary>
 /// A null or unbound group clears the preview. Otherwise each member is selected only while
 /// observed is true, live tuning is on and its entry is true, and it is deselected when any of
 /// these fails.
 /// </summary>
 internal static void Apply(string group,MaterialSpecialItemPreview preview,bool observed){preview.Align(group);Dictionary<string,ConfigEntry<bool>>list;if(!entries.TryGetValue(group??"",out list)){preview.Clear();return;}foreach(var pair in list)preview.Select(group,pair.Key,observed&&MaterialLiveTuning.Enabled&&pair.Value.Value);}
}
internal static class MaterialSpecialPreviewNames{
 static readonly Dictionary<string,string>names=new Dictionary<string,string>(StringComparer.Ordinal){{"Coins","Coins"},{"Amber","Amber"},{"AmberPearl","Amber Pearl"},{"Ruby","Ruby"},{"SilverNecklace","Silver Necklace"},{"Gold","Bloodgold"},{"Silver","Silver"},{"AncientCoin","Ancient Coin"},{"AncientGemstoneBlack","Ancient Black Gemstone"},{"AncientGemstoneGreen","Ancient Green Gemstone"},{"AncientGemstoneOrange","Ancient Orange Gemstone"},{"AncientGemstonePurple","Ancient Purple Gemstone"},{"chest_hildir1","Hildir Brass Chest"},{"chest_hildir2","Hildir Silver Chest"},{"chest_hildir3","Hildir Bronze Chest"},{"BarrelRings","Barrel Hoops"},{"BlobVial","Corked Vial"},{"CandleWick","Candle Wick"},{"Thunderstone","Thunder Stone"},{"YmirRemains","Ymir Flesh"},{"ScytheHandle","Scythe Handle"},{"BarberKit","Barber Kit"},{"FireworksRocket_White","Basic Firework"},{"SpiceForests","Meadows Seasoning"},{"SpiceOceans","Ocean Seasoning"},{"SpiceMountains","Mountain Seasoning"},{"SpicePlains","Plains Seasoning"},{"SpiceMistlands","Mistlands Seasoning"},{"SpiceAshlands","Ashlands Seasoning"},{"SpiceDeepNorth","Seasoning of the Gourd"},{"PowderedDragonEgg","Powdered Dragon Eggshells"},{"FreshSeaweed","Fresh Seaweed"},{"PungentPebbles","Pungent Pebbles"},{"FragrantBundle","Fragrant Bundle"},{"CuredSquirrelHamstring","Cured Squirrel Hamstring"}};
 /// <summary>
 /// Ids absent from the table fall back to MaterialItemNames.Fallback.
 /// </summary>
 internal static string Name(string id){string value;return names.TryGetValue(id,out value)?value:MaterialItemNames.Fallback(id);}
}
}

/*
 * Moves a hotbar material stack into a Material Storage piece that the local player has just
 * built, and previews the result on the build ghost. Install patches Player.PlacePiece with Begin
 * and Finish, and patches each SetCreator overload whose first parameter is a long with Created.
 * Begin records a Placement in the shared active field, Created attaches the spawned piece to it,
 * and Finish queues it in pending. Tick is called from outside. It waits for each queued storage
 * to load, runs Commit to set material and style and deposit the stack, and then refreshes the
 * ghost preview and the HUD hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace DynamicStorageMaterials{internal static class MaterialQuickBuild{static ConfigEntry<bool>enabled;static readonly FieldInfo ghostField=AccessTools.Field(typeof(Player),"m_placementGhost");static readonly MethodInfo changed=AccessTools.Method(typeof(Inventory),"Changed",new Type[]{typeof(bool),typeof(bool)});static readonly FieldInfo[]recipeFields=typeof(MaterialBarrelAppearanceState).GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).OrderBy(f=>f.Name,StringComparer.Ordinal).ToArray();static readonly List<Placement>pending=new List<Placement>();static bool hooksAvailable,previewApplied;static Placement active;static GameObject lastGhost,hud;static Text hint;static float nextPreview;static string previewIdentity="";
/// <summary>
/// Setting the value clears nextPreview, so the next Tick rebuilds the preview at once instead of
/// waiting out the 0.15 second throttle.
/// </summary>
internal static bool Enabled{get{return enabled!=null&&enabled.Value;}set{if(enabled!=null)enabled.Value=value; nextPreview=0;}}
/// <summary>
/// The feature is off until Install has patched every hook, and it stays paused while debug
/// placement cycling is on.
/// </summary>
internal static bool Active{get{return Enabled&&hooksAvailable&&!MaterialPlacementCycleDebug.Enabled;}}
internal static bool HandlesPlacement{get{return Active&&Select(Player.m_localPlayer)!=null;}}
internal static void Bind(ConfigFile config){enabled=config.Bind("Quick storage build","Enabled",false,new ConfigDescription("Client-local: select Material Storage to preview the first supported stack in hotbar slots 1-5, left to right, using your remembered Pile/Crate/Barrel style. Placement moves the surviving stack into the new storage. Normal build costs apply; debug cycling takes priority.",null,new ConfigurationManagerAttributes{Order=200,IsAdvanced=false})); enabled.SettingChanged+=(sender,args)=>nextPreview=0;}
static string Id(ItemDrop.ItemData item){return item?.m_dropPrefab?item.m_dropPrefab.name:"";}
/// <summary>
/// A stack qualifies only if it is non-empty, its prefab name is in the validated catalog, and its
/// admission group can be selected for display.
/// </summary>
static bool Supported(ItemDrop.ItemData item){return item!=null&&item.m_stack>0&&MaterialTrialCatalog.Validated.Contains(Id(item))&&MaterialDisplayScope.Selectable(MaterialAdmissionPolicy.Group(Id(item)));}
static ItemDrop.ItemData Select(Player player){Inventory inventory=player?player.GetInventory():null;
// Stacks already queued in pending are skipped, so a second storage placed before the first
// deposit finishes takes the next supported slot.
if(inventory!=null)return MaterialQuickBuildRules.First(inventory.GetAllItems(),i=>i.m_gridPos.x,i=>i.m_gridPos.y,i=>Supported(i)&&!pending.Any(p=>p.Item==i));return null;}
/// <summary>
/// Starts from the debug recipe for the group and style, then overwrites its tuning with the
/// group's configured display values, or with the defaults when none are configured.
/// </summary>
static MaterialBarrelAppearanceState Recipe(string group,string style){MaterialBarrelAppearanceState state=MaterialPlacementCycleDebug.Recipe(group,style);ModelTuning.Copy(MaterialPileDisplay.Configuration(group)??MaterialPileDisplay.Defaults(group),state);return state;}
/// <summary>
/// All hooks are checked before anything is patched. If any is missing, the exception leaves
/// hooksAvailable false and Active stays off.
/// </summary>
internal static void Install(Harmony harmony){MethodInfo begin=AccessTools.Method(typeof(Player),"PlacePiece",new[]{typeof(Piece),typeof(Vector3),typeof(Quaternion),typeof(bool),typeof(bool)});MethodInfo[] created=typeof(Piece).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(m=>m.Name=="SetCreator"&&m.GetParameters().Length!=0&&m.GetParameters()[0].ParameterType==typeof(long)).ToArray();if(begin==null||begin.ReturnType!=typeof(void)||changed==null||ghostField==null||created.Length==0)throw new MissingMethodException("Safe quick placement hooks unavailable");harmony.Patch(begin,prefix:new HarmonyMethod(typeof(MaterialQuickBuild),"Begin"),finalizer:new HarmonyMethod(typeof(MaterialQuickBuild),"Finish"));foreach(MethodInfo m in created)harmony.Patch(m,postfix:new HarmonyMethod(typeof(MaterialQuickBuild),"Created"));hooksAvailable=true;}
static void Begin(Player __instance,Piece __0,out Placement __state){__state=null;
// Only the local player placing a piece that has MaterialBarrelStorage is tracked; every other
// placement gets a null state and Finish ignores it.
if(!Active||!__instance||__instance!=Player.m_localPlayer||!__0||!__0.GetComponent<MaterialBarrelStorage>())return;ItemDrop.ItemData selected=Select(__instance);
if(selected==null)return;string id=Id(selected),group=MaterialAdmissionPolicy.Group(id),style=MaterialPreferredStyle.Selected;
// Previous keeps the enclosing active placement, so a nested PlacePiece call restores it in Finish
// rather than clearing it.
__state=new Placement{Player=__instance,Source=__instance.GetInventory(),Item=selected,Id=id,Group=group,Style=style,Recipe=Recipe(group,style),Previous=active};active=__state;}
static void Created(Piece __instance,long __0){
// The spawned piece is attached only when the creator ID is the local player's and the piece
// carries storage; if several pieces match, the last one wins.
if(active!=null&&__instance&&active.Player==Player.m_localPlayer&&__0==active.Player.GetPlayerID()&&__instance.GetComponent<MaterialBarrelStorage>())active.Created=__instance;}
/// <summary>
/// As a finalizer, this runs even when PlacePiece throws, so active is always unwound; the original
/// exception is passed through unchanged.
/// </summary>
static Exception Finish(Exception __exception,Placement __state){if(__state==null)return __exception;active=__state.Previous;
// The placement gets 10 seconds of unscaled time to load; Tick drops it with a warning after that.
if(__exception==null&&__state.Created){__state.Deadline=Time.unscaledTime+10;pending.Add(__state);nextPreview=0;}
return __exception;}
static void Notify(Inventory inventory){changed.Invoke(inventory,new object[]{false,false});}
/// <summary>
/// stillHeld requires the same inventory object to still contain the exact item instance. untouched
/// requires no assignment and an appearance version of 0 in the ZDO.
/// </summary>
static void Commit(Placement p,MaterialBarrelStorage storage,ZDO z){bool stillHeld=p.Player&&ReferenceEquals(p.Player.GetInventory(),p.Source)&&p.Source.GetAllItems().Contains(p.Item),untouched=string.IsNullOrEmpty(storage.Assignment)&&z.GetInt("DSM.Appearance.Version",0)==0;
if(!MaterialQuickBuildRules.Ready(p.Player==Player.m_localPlayer,p.Player&&!p.Player.IsDead(),storage.IsOwner,storage.CompletedObservation,storage.ConfirmedEmpty,untouched,stillHeld&&Supported(p.Item)&&Id(p.Item)==p.Id))
{Warn(p,"Quick storage build: stack left in your inventory; storage was not ready.");return;}
// Storage with no usable grid, or a stack above its own maximum stack size, is refused before
// anything is changed.
Inventory destination=storage.Inventory;if(destination==null||destination.GetWidth()<1||destination.GetHeight()<1||p.Item.m_stack>p.Item.m_shared.m_maxStackSize){Warn(p,"Quick storage build: stack could not fit; move it manually.");return;}
var appearance=p.Created.GetComponent<MaterialBarrelAppearance>();
// The assignment and recipe are saved before the move; if either fails, the stack stays with the
// player.
if(!appearance||!storage.ChooseEmptyAssignment(p.Group)||!appearance.Save(p.Recipe))
{Warn(p,"Quick storage build: stack kept; material or style could not be set.");return;}
Vector2i original=p.Item.m_gridPos;string error;
// The allowed check runs again just before the move and includes CanAddItem for the whole stack.
// The item is seated at (0,0) in storage, its old grid position is restored on rollback, and both
// inventories are announced through the reflected Inventory.Changed call.
bool moved=MaterialQuickBuildRules.Transfer(p.Source.GetAllItems(),destination.GetAllItems(),p.Item,
()=>storage.IsOwner&&storage.CompletedObservation&&storage.ConfirmedEmpty&&storage.Assignment==p.Group&&p.Player==Player.m_localPlayer&&ReferenceEquals(p.Player.GetInventory(),p.Source)&&Supported(p.Item)&&Id(p.Item)==p.Id&&destination.CanAddItem(p.Item,p.Item.m_stack),
()=>p.Item.m_gridPos=new Vector2i(0,0),()=>p.Item.m_gridPos=original,()=>Notify(destination),()=>Notify(p.Source),out error);
// error stays empty when Transfer refuses before changing anything, so only real rollbacks are
// logged.
if(!moved){Warn(p,"Quick storage build: stack kept; deposit could not complete.");if(error.Length>0)Jotunn.Logger.LogError("Quick storage build deposit/rollback: "+error);}
// Effects are refreshed even when the deposit failed, because the appearance was already saved.
appearance.RefreshEffects();}
static void Warn(Placement p,string message){if(p.Player==Player.m_localPlayer&&p.Player)p.Player.Message(MessageHud.MessageType.Center,message,0,null);}
internal static void Tick(){
// Tick loops over a copy so entries can be removed. Each entry is taken out before Commit, so a
// thrown exception is reported once and never retried. Register is called on every tick until the
// storage reports a completed observation.
foreach(Placement p in pending.ToArray()){if(!p.Created||!p.Player||!Active){pending.Remove(p);continue;}MaterialBarrelStorage storage=p.Created.GetComponent<MaterialBarrelStorage>();var view=p.Created.GetComponent<ZNetView>();var z=view&&view.IsValid()?view.GetZDO():null;if(storage)storage.Register();if(storage&&storage.CompletedObservation&&z!=null){pending.Remove(p);try{Commit(p,storage,z);}catch(Exception e){Warn(p,"Quick storage build: deposit stopped; check your inventory.");Jotunn.Logger.LogError("Quick storage build: "+e.GetBaseException().Message);}nextPreview=0;}
else if(Time.unscaledTime>=p.Deadline){pending.Remove(p);Warn(p,"Quick storage build: storage did not finish loading; stack kept.");nextPreview=0;}}
var player=Player.m_localPlayer;var ghost=player&&ghostField!=null?ghostField.GetValue(player) as GameObject:null;
// When no storage ghost is visible, clearing nextPreview makes the next visible frame refresh
// immediately.
bool visible=player&&!player.IsDead()&&ghost&&ghost.activeInHierarchy&&ghost.GetComponent<MaterialBarrelStorage>();if(hud)hud.SetActive(Enabled&&visible);if(!visible){nextPreview=0;return;}
// Refreshes run at most every 0.15 seconds, unless the ghost object itself has changed.
if(Time.unscaledTime<nextPreview&&ghost==lastGhost)return;nextPreview=Time.unscaledTime+0.15f;
var selected=Active?Select(player):null;string group=selected==null?"":MaterialAdmissionPolicy.Group(Id(selected)),style=MaterialPreferredStyle.Selected;
// The identity key joins the catalog revision, group, item ID, stack size, style and every recipe
// field value, read in ordinal name order. Any change to these forces a repaint. The key is empty
// while the feature is inactive.
MaterialBarrelAppearanceState state=selected==null?null:Recipe(group,style);string identity=Active?MaterialTrialCatalog.Revision+"|"+group+"|"+Id(selected)+"|"+(selected==null?0:selected.m_stack)+"|"+style+"|"+(state==null?"":string.Join("|",recipeFields.Select(f=>f.GetValue(state)))):"";
MaterialBarrelAppearance appearance=ghost.GetComponent<MaterialBarrelAppearance>();
if(ghost!=lastGhost){lastGhost=ghost;previewIdentity="";previewApplied=false;}
// Debug cycling owns the ghost; marking the preview as not applied forces a repaint once cycling
// ends.
if(MaterialPlacementCycleDebug.Enabled)previewApplied=false;
// The preview is applied when the key changes or was never applied, and the piece is renamed to
// the group name plus style. When nothing is selected, a preview that was applied is cleared.
if(!MaterialPlacementCycleDebug.Enabled&&appearance){if(selected!=null&&(identity!=previewIdentity||!previewApplied)){
appearance.PreviewPlacement(group,state,selected);Piece piece=ghost.GetComponent<Piece>();if(piece)piece.m_name=MaterialTrialCatalog.Name(group)+" "+style;MaterialPlacementPreview.Prepare(ghost,true);previewApplied=true;}
else if(selected==null&&previewApplied){appearance.ClearPlacementPreview();MaterialPlacementPreview.Prepare(ghost,false);previewApplied=false;}
previewIdentity=identity;}if(!Enabled)return;
// The hint panel is built once Hud.instance exists. It is pinned top-centre, 18 units down, and
// has raycasts off so it never blocks clicks.
if(!hud&&Hud.instance){hud=UiFactory.Block("DSM_QuickStorageHint",Hud.instance.transform,Vector2.zero,590,74,new Color(0,0,0,.64f));RectTransform r=hud.GetComponent<RectTransform>();var topCentre=new Vector2(.5f,1);r.anchorMax=topCentre;r.anchorMin=topCentre;r.pivot=new Vector2(.5f,1);r.anchoredPosition=new Vector2(0,-18);hud.GetComponent<Image>().raycastTarget=false;hint=UiFactory.Label("",hud.transform,Vector2.zero,570,68,16,TextAnchor.MiddleCenter);hint.raycastTarget=false;}
// Debug pausing takes precedence, then missing hooks, then the current selection; the slot number
// is shown 1-based.
if(hint)hint.text=MaterialPlacementCycleDebug.Enabled?"<color=#FFCE77>Quick storage build paused</color>\nTurn off debug placement cycling to use your inventory.":hooksAvailable?selected!=null?"<color=#FFCE77>Quick storage build on | "+MaterialTrialCatalog.Name(group)+" "+style+"</color>\nSlot "+(selected.m_gridPos.x+1)+" | "+selected.m_stack+" items will move into storage after placement.":"<color=#FFCE77>Quick storage build on</color>\nPut a supported material in slots 1-5. First stack, left to right.":"Quick storage build unavailable";}
/// <summary>
/// Holds one in-flight placement: who placed it, the exact stack and its source inventory, the
/// chosen group, style and recipe, and the load deadline.
/// </summary>
internal sealed class Placement{internal Player Player;internal Piece Created;internal ItemDrop.ItemData Item;internal Inventory Source;internal string Id,Group,Style;internal float Deadline;internal Placement Previous;internal MaterialBarrelAppearanceState Recipe;}}}

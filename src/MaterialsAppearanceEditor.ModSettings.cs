/*
 * Builds the rows of the appearance editor's model-tuning, mod-settings and information pages, and
 * routes every appearance edit through one save path. Each row reads through a getter and writes
 * through a setter into barrelDraft or legacyDraft, whichever component is present, then calls
 * Preview. Preview checks ownership, marks the draft "Custom" when asked, saves it, and reloads
 * the draft if the save fails. Rows add closures to refreshChoices so a later refresh pass can
 * resync their shown value without firing callbacks. Rows also add themselves to hostControls,
 * editControls or the appearance-control registry so other code can enable or disable them as a
 * group.
 */
using BepInEx.Configuration;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
    public sealed partial class MaterialsAppearanceEditor : MonoBehaviour
    {
/// <summary>
/// Picks the reset targets for the sliders below. A barrel uses the defaults for its assigned
/// material. A legacy Black Core pile uses the approved settled-diamond tuning. Any other legacy
/// pile uses a new AppearanceSnapshot. Every getter and setter branches on barrel, so the same rows
/// edit whichever draft is active.
/// </summary>
private void BuildModelTuningControls()
{
 AppearanceSnapshot defaults=barrel?MaterialPileDisplay.Defaults(storage.Assignment):legacy.EditorMaterialId=="BlackCore"?MaterialSettledDiamondPile.ApprovedTuning():new AppearanceSnapshot();
 BuildWoodPileControls();
 Float("Layout width",()=>barrel?barrelDraft.LayoutWidth:legacyDraft.LayoutWidth,v=>{if(barrel)barrelDraft.LayoutWidth=v;else legacyDraft.LayoutWidth=v;},.1f,4,defaults.LayoutWidth);
 Float("Layout depth",()=>barrel?barrelDraft.LayoutDepth:legacyDraft.LayoutDepth,v=>{if(barrel)barrelDraft.LayoutDepth=v;else legacyDraft.LayoutDepth=v;},.1f,4,defaults.LayoutDepth);
 Help("Width changes spacing across the pile; depth changes front/back spacing. 1.00 keeps the recipe footprint without stretching item models.",58);
 Float("Model pitch",()=>barrel?barrelDraft.ModelPitch:legacyDraft.ModelPitch,v=>{if(barrel)barrelDraft.ModelPitch=v;else legacyDraft.ModelPitch=v;},-180,180,defaults.ModelPitch);
 Float("Model yaw",()=>barrel?barrelDraft.ModelYaw:legacyDraft.ModelYaw,v=>{if(barrel)barrelDraft.ModelYaw=v;else legacyDraft.ModelYaw=v;},-180,180,defaults.ModelYaw);
 Float("Model roll",()=>barrel?barrelDraft.ModelRoll:legacyDraft.ModelRoll,v=>{if(barrel)barrelDraft.ModelRoll=v;else legacyDraft.ModelRoll=v;},-180,180,defaults.ModelRoll);
 Float("Model scale variation (%)",()=>barrel?barrelDraft.ModelScaleVariation:legacyDraft.ModelScaleVariation,v=>{if(barrel)barrelDraft.ModelScaleVariation=v;else legacyDraft.ModelScaleVariation=v;},0,50,defaults.ModelScaleVariation);
 // True only for a barrel Pile using the "Ordered log stack" layout whose model resolves to
 // FineWood. "Stored item" and "Default" resolve through the storage assignment; any other model
 // name goes through MaterialItemNames.Prefab. For example, Model "Default" with assignment
 // "FineWood" gives true.
 bool finewoodPile=barrel&&barrelDraft.Style=="Pile"&&barrelDraft.Layout=="Ordered log stack"&&(barrelDraft.Model=="Stored item"||barrelDraft.Model=="Default"?storage.Assignment=="FineWood":MaterialItemNames.Prefab(barrelDraft.Model)=="FineWood");
 // Both labels edit the same ModelReverseChance field; only the caption and the help text below it
 // change for Finewood piles.
 Float(finewoodPile?"Pale face upward chance (%)":"180° reverse chance (%)",()=>barrel?barrelDraft.ModelReverseChance:legacyDraft.ModelReverseChance,v=>{if(barrel)barrelDraft.ModelReverseChance=v;else legacyDraft.ModelReverseChance=v;},0,100,defaults.ModelReverseChance);
 if(finewoodPile)Help("Flips selected Finewood pieces around their length so the familiar pale cut face points upward. 0% keeps the native face-down stack; 100% flips every piece. Twist still adds its own variation.",52);
 // Reachable only for barrels, so the setter writes barrelDraft directly without the barrel/legacy
 // branch the other rows need.
 if(barrel&&storage.Assignment=="Leatherstraps"&&barrelDraft.Style=="Pile"&&(barrelDraft.Layout=="Inward strap rolls"||barrelDraft.Layout=="Neat pyramid")){Float("Outer column rotation",()=>barrelDraft.StrapOuterRotation,v=>barrelDraft.StrapOuterRotation=v,0,360,defaults.StrapOuterRotation);Help("Rotates only the outward-tail column around each coil body.180° is the accepted inward pose;0° is its original direction. Other columns keep their positions and angles.",58);}
 Help("Model angles rotate each displayed model around its centre. Variation is stable per slot; 0% adds no variation. Settled diamond pile uses physically settled Black Core poses at the preset settings; changing spacing, model size/angles or masks can break those contacts.",58);
}
        /// <summary>
        /// An unknown preset name returns before anything changes. Otherwise the preset's layout
        /// fields are copied, with LayoutScale going to BarrelScale and LayoutHeight to
        /// BarrelHeight. Model tuning is replaced by the approved tuning for "Settled diamond pile"
        /// and by the material defaults for every other layout. Preview(false) saves without
        /// renaming the preset to "Custom", and Build(true) redraws the page.
        /// </summary>
        private void SetGenericPreset(string name) { var preset=MaterialPileDisplay.Presets(storage.Assignment).FirstOrDefault(x=>x.Name==name);if(preset==null)return;barrelDraft.Preset=name;barrelDraft.Layout=preset.Layout;barrelDraft.Model=preset.Model;barrelDraft.Material=preset.Material;barrelDraft.Finish=preset.Finish;barrelDraft.BarrelScale=preset.LayoutScale;barrelDraft.BarrelHeight=preset.LayoutHeight;barrelDraft.ModelScale=preset.ModelScale;barrelDraft.TopOffset=preset.VisualVerticalOffset;if(preset.Layout=="Settled diamond pile")ModelTuning.Copy(MaterialSettledDiamondPile.ApprovedTuning(),barrelDraft);else ModelTuning.Copy(MaterialPileDisplay.Defaults(storage.Assignment),barrelDraft);genericRewindPreset=preset;Preview(false);Build(true);}
 /// <summary>
 /// Preset is assigned before the lookup, so an unknown name changes only that field, with no save
 /// or rebuild. Tuning is cleared first. Only a Black Core settled diamond pile gets the approved
 /// width and depth back; all other tuning stays cleared.
 /// </summary>
 private void SetLegacyPreset(string name) { legacyDraft.Preset=name;var preset=legacy.EditorPresets.FirstOrDefault(x=>x.Name==name);if(preset==null)return;ModelTuning.Clear(legacyDraft);if(preset.Layout=="Settled diamond pile"&&legacy.EditorMaterialId=="BlackCore"){var tuning=MaterialSettledDiamondPile.ApprovedTuning();legacyDraft.LayoutWidth=tuning.LayoutWidth;legacyDraft.LayoutDepth=tuning.LayoutDepth;}legacyRewindPreset=preset;legacyDraft.Shape=preset.Layout;legacyDraft.Model=preset.Model;legacyDraft.Material=preset.Material;legacyDraft.Finish=preset.Finish;legacyDraft.LayoutScale=preset.LayoutScale;legacyDraft.LayoutHeight=preset.LayoutHeight;legacyDraft.ModelScale=preset.ModelScale;legacyDraft.VisualVerticalOffset=preset.VisualVerticalOffset;Preview(false);Build(true);}
 /// <summary>
 /// Resolves in three steps: the preset named in the draft, then the last preset applied, then the
 /// first preset for the material. First() throws if the material has no presets.
 /// </summary>
 private PileAppearancePreset GenericRewindPreset()=>MaterialPileDisplay.Presets(storage.Assignment).FirstOrDefault(p=>p.Name==barrelDraft.Preset)??MaterialPileDisplay.Presets(storage.Assignment).FirstOrDefault(p=>genericRewindPreset!=null&&p.Name==genericRewindPreset.Name)??MaterialPileDisplay.Presets(storage.Assignment).First();
 /// <summary>
 /// Any name starting with "Default" (ordinal, case-sensitive) is captioned plain "Default"; "Match
 /// Storage Capacity" is shown as "100%".
 /// </summary>
 private static string PresetCaption(string name)=> name.StartsWith("Default",StringComparison.Ordinal)?"Default":name;    private static string FullnessChoice(string value)=>value=="Match Storage Capacity"?"100%":value;
    private void BuildAdmin()
{
 var plugin = DynamicStorageMaterialsPlugin.Current;
 // The refresh closure tests the toggle first, because Unity reports a destroyed object as false;
 // without the test, a refresh after the page was torn down would touch a dead toggle.
 Heading("Quick storage build");var quick=UiFactory.CleanToggle("Quick storage build",Row().transform,Vector2.zero,790,MaterialQuickBuild.Enabled,v=>MaterialQuickBuild.Enabled=v);refreshChoices.Add(()=>{if(quick)quick.SetIsOnWithoutNotify(MaterialQuickBuild.Enabled);});Help("Select Material Storage with your hammer. The first supported stack in slots 1-5, left to right, sets the material and moves into storage after placement. The ghost uses your remembered Pile, Crate or Barrel style. Normal build costs apply. Client-local; off by default. Paused during debug placement cycling.",108);BuildCostControl();Heading("Server capacity");Help("Applies to all Materials storage. Unsafe reductions wait until every stack fits.", 58);
 var capacity=Row();
 int[] values={10,20,40,60};
 for(int i=0;i<values.Length;i++)
 {
  // Copies the loop value so each button's lambda captures its own slot count; capturing i would
  // see 4 after the loop and index past the array.
  int chosen=values[i];
  // Buttons sit at x = -300, -100, 100 and 300. On refresh, the button equal to the current server
  // capacity is marked chosen; with capacity 40 that is the third button.
  var button=UiFactory.CleanButton($"{chosen} slots",capacity.transform,new Vector2(-300+i*200,0),184,36,()=>status.text=plugin.SetEditorCapacity(chosen)?"Server capacity updated. Unsafe reductions remain deferred.":"Capacity is controlled by the server.",true);hostControls.Add(button);refreshChoices.Add(()=>SetChoiceState(button,plugin.OrePileStorageCapacity==chosen));
 }
        // The help text is picked once, when the page is built, and is not refreshed if host
        // rights change later.
        Help(plugin.CanEditServerCapacity?"Host controls enabled.":"Read only on connected clients. Configure dedicated-server capacity on the server.",58);
        
        
        Heading("Build menu");
        // This toggle has no refresh closure, so a change made elsewhere shows only after the page
        // is rebuilt.
        UiFactory.CleanToggle("Show legacy pile blueprints",Row().transform,Vector2.zero,790,plugin.ShowLegacyPieces,v=>plugin.ShowLegacyPieces=v);
        Help("Client-local visibility only. Existing placed piles remain registered and usable. Enable this to place the original fixed-material piles again.",58);
        
        Heading("Performance");
 var log=Row();UiFactory.Label("Maximum logs per pile",log.transform,new Vector2(-250,0),330,34,16,TextAnchor.MiddleLeft);
 // The field's own change callback does nothing; only Apply acts. Text that fails to parse or is
 // refused by SetMaximumWoodLogs shows the error, and in both cases the field is reset to the
 // limit the plugin now reports.
 var logLimit=UiFactory.InputField(log.transform,new Vector2(30,0),140,"1-512",InputField.ContentType.IntegerNumber,_=>{});logLimit.SetTextWithoutNotify(DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs.ToString());logLimit.contentType=InputField.ContentType.IntegerNumber;var logApply=UiFactory.CleanButton("Apply",log.transform,new Vector2(230,0),200,36,()=>{status.text=int.TryParse(logLimit.text,out int requested)&&plugin.SetMaximumWoodLogs(requested)?"Visual log limit updated. Stored items are unchanged.":"Enter 1-512 on the host or server.";logLimit.SetTextWithoutNotify(DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs.ToString());},true);hostControls.Add(logApply);
        hostControls.Add(logLimit);
        
        Help("Limits visible logs in wood piles. Default: 100. Stored items and capacity stay the same. Host or server setting.",48);
        
        
        Heading("Special effects");var modelEffects=UiFactory.CleanToggle("Enable special effects",Row().transform,Vector2.zero,790,MaterialEffectsPreference.Enabled,value=>MaterialEffectsPreference.Enabled=value);refreshChoices.Add(()=>{if(modelEffects)modelEffects.SetIsOnWithoutNotify(MaterialEffectsPreference.Enabled);});Help("Client-local for all Materials displays: particles, item lights, flicker and animated motion. Static glowing material colours and sign lettering stay as configured. Disabling stops particle simulation, not just rendering.",84);
        
        
        // Adds the fullness override row before its help text; the config toggles that follow
        // appear only for entries that exist.
        Heading("Configuration / diagnostics");BuildFullnessDebugControl();Help("Temporary local visual override for all loaded Materials piles, crates and barrels. Choose Use saved settings to restore each placement. No stored items, capacity or saved appearance changes. Boss displays still show only items actually stored. Explicit full previews and mesh inspection keep their own controls.",100);
        
        ConfigToggle("Advanced Debug","Show Storage Debug Tooltip","Storage debug tooltip");
        ConfigToggle("Advanced Debug","Cycle material placements","Cycle material placements | pile / barrel / crate");
        ConfigToggle("Debug","Show Mesh Debug On Hover","Mesh debug hover");
        ConfigToggle("Debug","Show Technical Debug On Hover","Technical debug hover");
        ConfigToggle("Debug","Show older-pile notice","Show older-pile notice");
        ConfigToggle("Debug","Show Dropped Model Debug On Hover","Dropped model debug hover");
        
        
        
    }
    

        /// <summary>
        /// A saved mode that is not among the choices gives index -1, which Mathf.Max turns into
        /// the first entry. The ↶ button writes "Use saved settings" straight to the mode; the
        /// dropdown catches up on the next refresh pass.
        /// </summary>
        private void BuildFullnessDebugControl()
        {
            var rowObject=Row();
            UiFactory.Label("Force looks full at",rowObject.transform,new Vector2(-290,0),250,34,16,TextAnchor.MiddleLeft);
            string[] choices=MaterialFullnessDebugRules.Choices;
            var dropdown=UiFactory.Dropdown(rowObject.transform,new Vector2(55,0),440,choices,Mathf.Max(0,Array.IndexOf(choices,MaterialFullnessDebug.Mode)),
                value=>MaterialFullnessDebug.Mode=choices[value]);
            UiFactory.CleanButton("↶",rowObject.transform,new Vector2(365,0),42,30,()=>MaterialFullnessDebug.Mode="Use saved settings",true);
            refreshChoices.Add(()=>{if(!dropdown)return;int index=Mathf.Max(0,Array.IndexOf(choices,MaterialFullnessDebug.Mode));if(dropdown.value!=index){dropdown.SetValueWithoutNotify(index);dropdown.RefreshShownValue();}});
        }
    
    
/// <summary>
/// Exceptions from MaterialBuildCosts.Set are caught and shown with their innermost message, so a
/// failed change leaves the editor running. Interactable is read from CanEdit once, when the row is
/// built. The refresh closure holds a local copy of the dropdown, so reassigning buildCostDropdown
/// later does not redirect it.
/// </summary>
private void BuildCostControl()
{
 Heading("Material Storage build cost");var rowObject=Row();UiFactory.Label("Default cost",rowObject.transform,new Vector2(-290,0),250,34,16,TextAnchor.MiddleLeft);
 string[] choices=MaterialBuildCostRules.Choices;buildCostDropdown=UiFactory.Dropdown(rowObject.transform,new Vector2(55,0),440,choices,Mathf.Max(0,Array.IndexOf(choices,MaterialBuildCosts.Selected)),
  value=>{try{status.text=MaterialBuildCosts.Set(choices[value])?"New Material Storage build cost updated.":"Build cost is controlled by the server administrator.";}catch(Exception exception){status.text="Build cost was not changed: "+exception.GetBaseException().Message;}});
 buildCostDropdown.interactable=MaterialBuildCosts.CanEdit;var dropdown=buildCostDropdown;refreshChoices.Add(()=>{if(!dropdown)return;int index=Mathf.Max(0,Array.IndexOf(choices,MaterialBuildCosts.Selected));if(dropdown.value!=index){dropdown.SetValueWithoutNotify(index);dropdown.RefreshShownValue();}});
 Help("New Material Storage only. Current: 10 fine wood + 2 bronze. Iron / Black metal replace the metal; Free costs nothing. Existing construction refunds are retained. Server/admin controlled.",84);
}
        /// <summary>
        /// No row is added when the section/key pair is not found in the plugin's config. The
        /// toggle writes entry.Value directly, outside the appearance save path.
        /// </summary>
        private void ConfigToggle(string section,string key,string title)
        {if(!DynamicStorageMaterialsPlugin.Current.Config.TryGetEntry(new ConfigDefinition(section,key),out ConfigEntry<bool>entry))return;UiFactory.CleanToggle(title,Row().transform,Vector2.zero,790,entry.Value,v=>entry.Value=v);}
        /// <summary>
        /// Static help text only; nothing here reads or writes storage state apart from the version
        /// shown in the heading.
        /// </summary>
        private void BuildInformation()
        {
        Heading("Materials " + DynamicStorageMaterialsPlugin.PluginVersion);
        Help("Material Storage supports 130 built-in item types in 82 material groups, with Pile, Barrel and Crate styles. Most groups store one exact item type; Components, Seeds, Boss Rewards and Vendor Items intentionally store their listed members together.",84);
        Help("Boss Rewards combines seven rewards with Withered Bones, Dragon Eggs and Fuling Totems. Each present type enables its own mini-pile; extra display copies are decorative. Vile Ribcage has its own pile. Vendor Items stores twenty types, with Powdered Dragon Eggshells counted but hidden from the model.",92);
        Help("Seeds use complete seed models in a layered stack. Appearance size and spacing never change inventory capacity. Treasure is deferred; historical stored treasure remains recoverable for withdrawal.",60);
        
        Help("Appearance changes save for the storage owner. This Storage has basic controls; Advanced has layout, models, materials, masking and packing. Looks full at controls visual growth separately from slot capacity. New defaults use Match Storage Capacity; saved choices are retained.",84);
        
        Help("The bulk recipe variables are hidden from Configuration Manager to reduce search work. Use this editor for normal adjustments. Boss mini-pile tuning and temporary item preview switches remain in Configuration Manager; Live configuration tuning reveals absent types without adding real items.",84);
        
        Help("Labels can follow the material name or retain explicitly custom text, including another item's name. Counts always use real stored items. Style/model/label changes do not convert items or change allowed groups.",60);
        
        Heading("What happened to the old piles?");Help("All thirteen original pile prefabs remain registered. Hiding a legacy Hammer blueprint only stops new placements from that menu; it does not remove, convert or empty an existing pile.",76);
        Help("Legacy blueprints can be hidden from your Hammer menu and re-enabled in Mod Settings. New installations default to hidden; saved preferences are retained. Existing piles keep their original resource rules and saved appearance unless you explicitly edit them.",76);
        
        Heading("Testing and multiplayer");
        Help("Use matching Materials versions on server and clients. This is a test build: gameplay, old-world upgrades and two save/reload checks are NOT RUN. Test on copied worlds before changing a live server.",76);
        
        Help("The material picker has categories, global search and complete scrolling lists. Administrators can add valid custom items by exact prefab ID. Changing display style, model or fullness does not change capacity or the admitted item group. Appearance choices save immediately. Close the editor with ×, Escape or the configured editor key.",76);
        
        
        
    }
    
        /// <summary>
        /// The value label uses two decimals. When CanEditAppearance refuses an edit, the setter,
        /// label and save are all skipped. The ↶ button assigns slider.value, which raises the
        /// change callback, so a reset goes through the same permission check and Preview call as a
        /// drag. pileField is passed to Preview as its custom flag. No refresh closure is added, so
        /// the slider does not follow changes made elsewhere.
        /// </summary>
        private void Float(string label,Func<float> get,Action<float> set,float min,float max,float rewind,bool pileField=true)
        {var rowObject=Row();UiFactory.Label(label,rowObject.transform,new Vector2(-290,0),250,34,16,TextAnchor.MiddleLeft);var value=UiFactory.Label(get().ToString("0.00"),rowObject.transform,new Vector2(285,0),70,30,16,TextAnchor.MiddleCenter,null,false);
 var slider=UiFactory.CleanSlider(rowObject.transform,new Vector2(38,0),365,min,max,get(),false,v=>{if(!MaterialsEditorRules.CanEditAppearance(Owner,MaterialLiveTuning.Enabled))return;set(v);value.text=v.ToString("0.00");Preview(pileField);});
 RegisterAppearanceControl(slider);
        RegisterAppearanceControl(UiFactory.CleanButton("↶",rowObject.transform,new Vector2(365,0),42,30,()=>slider.value=rewind,true));}
        
        /// <summary>
        /// The slider counts in units of step: its range is 1 to maximum/step, and a position v
        /// stores round(v)*step. With step 5 and maximum 23 the range is 1-4, and a value of 20
        /// shows at position 4. The refresh closure detaches the listener while changing maxValue
        /// and value, so a clamp caused by the new maximum is not written back through set. The ↶
        /// button calls set directly, and the slider follows on the next refresh.
        /// </summary>
        private void Integer(string label,Func<int> get,Action<int> set,Func<int> maximum,Func<int> rewind,int step = 1)
 {var rowObject=Row();UiFactory.Label(label,rowObject.transform,new Vector2(-290,0),250,34,16,TextAnchor.MiddleLeft);var value=UiFactory.Label(get().ToString(),rowObject.transform,new Vector2(285,0),70,30,16,TextAnchor.MiddleCenter,null,false);UnityAction<float>changed=v=>{if(!MaterialsEditorRules.CanEditAppearance(Owner,MaterialLiveTuning.Enabled))return;set(Mathf.RoundToInt(v)*step);Preview(true);};var slider=UiFactory.CleanSlider(rowObject.transform,new Vector2(38,0),365,1,Mathf.Max(1,maximum()/step),get()/step,true,changed);RegisterAppearanceControl(slider);refreshChoices.Add(()=>{if(!slider)return;if(slider.maxValue!=Mathf.Max(1,maximum()/step)||slider.value!=get()/step){slider.onValueChanged.RemoveListener(changed);slider.maxValue=Mathf.Max(1,maximum()/step);slider.SetValueWithoutNotify(get()/step);slider.onValueChanged.AddListener(changed);}value.text=get().ToString();});RegisterAppearanceControl(UiFactory.CleanButton("↶",rowObject.transform,new Vector2(365,0),42,30,()=>{if(!MaterialsEditorRules.CanEditAppearance(Owner,MaterialLiveTuning.Enabled))return;set(rewind());Preview(true);},true));}
        
        private void Choice(string label,string[] options,Func<string> get,Action<string> set,
        string rewind,bool custom = true,bool includeCurrent = true)
        {var rowObject=Row();
        UiFactory.Label(label,rowObject.transform,new Vector2(-290,0),250,34,16,TextAnchor.MiddleLeft);
        // A current value missing from the options is put first so the dropdown can show it. With
        // options {A, B} and current X, the list becomes {X, A, B}. The list is fixed at build
        // time.
        string[] all=options.Contains(get())||!includeCurrent?options:new[]{get()}.Concat(options).ToArray();
        var dropdown=UiFactory.Dropdown(
        rowObject.transform,new Vector2(55,0),440,Array.ConvertAll(all,MaterialItemNames.Caption),
        Mathf.Max(0,Array.IndexOf(all,get())),
        value=>{if(!MaterialsEditorRules.CanEditAppearance(Owner,MaterialLiveTuning.Enabled))return;set(all[value]);Preview(custom);});
        RegisterAppearanceControl(dropdown);
        // If the current value is not in the built list (index -1), the dropdown keeps its
        // previous selection.
        refreshChoices.Add(()=>{if(dropdown){int current=Array.IndexOf(all,get());if(current>=0&&dropdown.value!=current){dropdown.SetValueWithoutNotify(current);dropdown.RefreshShownValue();}}});
 // Resets through the permission check and save, then moves the dropdown without notifying, so the
 // reset is not saved a second time.
 RegisterAppearanceControl(UiFactory.CleanButton("↶",rowObject.transform,new Vector2(365,0),42,30,()=>{if(!MaterialsEditorRules.CanEditAppearance(Owner,MaterialLiveTuning.Enabled))return;set(rewind);Preview(custom);if(dropdown){int current=Array.IndexOf(all,get());if(current>=0)dropdown.SetValueWithoutNotify(current);dropdown.RefreshShownValue();}},true));}
        
        /// <summary>
        /// Lays the options out three per row at x = -282, 0 and 282. Each button captures its own
        /// choice and saves as a custom change. The ownership check for these buttons happens in
        /// Preview.
        /// </summary>
        private void Choices(string[] options,Func<string> get,Action<string> set)
        {for(int i=0;i<options.Length;i+=3){var rowObject=Row();for(int j=i;j<Math.Min(i+3,options.Length);j++){string choice=options[j];var button=UiFactory.CleanButton(choice,rowObject.transform,new Vector2(-282+(j-i)*282,0),266,34,()=>{set(choice);Preview();},true);editControls.Add(button);refreshChoices.Add(()=>SetChoiceState(button,get()==choice));}}}
        /// <summary>
        /// Single save path for all appearance edits. A non-owner's drafts are reloaded from the
        /// components, which discards the edit, and the method returns without saving. The custom
        /// flag marks the preset "Custom"; the preset setters pass false so the chosen name
        /// survives.
        /// </summary>
        private void Preview(bool custom = true)
{
        if (!Owner)
        {
        // Reloading here keeps the controls matching what is actually stored, rather than the
        // refused edit.
        if (barrel)barrelDraft=barrel.Read();
 if(legacy)
{
legacyDraft=legacy.EditorSnapshot();
legacyPropDraft=LegacyPropAppearance.Read(target);
rotationDraft=legacy.EditorRotation;
styleDraft=legacy.EditorStyle;
}
 if(status)
 {
 status.text="Appearance unchanged: this piece is owned by another player.";
 }
 return;
 }
 if(custom)
 {
 if(barrel)barrelDraft.Preset="Custom";
 if(legacy)legacyDraft.Preset="Custom";
 }
 bool saved;
 try{
 // A barrel takes precedence over legacy. For legacy, && skips the editor save when the prop save
 // returns false. With neither component present the result is false.
 saved=barrel
 ?barrel.Save(barrelDraft)
 :legacy
 ?(LegacyPropAppearance.Save(target,legacyPropDraft)
 &&legacy.SaveEditorAppearance(legacyDraft,rotationDraft,styleDraft))
 :false;
 }
catch(Exception exception)
{
MaterialIssueDiagnostics.Report(
target,
MaterialIssueState.Kind.AppearanceSave,
"Appearance changes were not confirmed saved",
exception.GetType().Name+": "+exception.Message,
"This appearance operation does not change stored items. Check the saved appearance after reopening.",
exception);
// Rethrows after recording the issue, so the status line below is not updated and the caller sees
// the failure.
throw;
}
// Clears any earlier appearance-save issue once a save is confirmed.
if(saved)MaterialIssueDiagnostics.Clear(target,MaterialIssueState.Kind.AppearanceSave);
 if(saved&&barrel)MaterialPreferredStyle.Remember(barrelDraft.Style);
 if(saved&&legacy)
{
 var view=target.GetComponent<ZNetView>();
 // The style profile is written to the ZDO only when this client owns a valid network view;
 // otherwise that extra write is skipped, even though the save itself succeeded.
 if(view&&view.IsValid()&&view.IsOwner())
 MaterialStyleProfiles.SaveLegacy(view.GetZDO(),legacy.EditorMaterialId,styleDraft,legacyDraft,legacyPropDraft);
}
 // A refused save reloads every draft so later edits start from the stored appearance, not the
 // rejected one.
 if(!saved)
 {
 if(barrel)barrelDraft=barrel.Read();
 if(legacy)
{
legacyDraft=legacy.EditorSnapshot();
legacyPropDraft=LegacyPropAppearance.Read(target);
rotationDraft=legacy.EditorRotation;
styleDraft=legacy.EditorStyle;
}
 }
if(!saved)
{
MaterialIssueDiagnostics.Report(
target,
MaterialIssueState.Kind.AppearanceSave,
"Appearance changes were not saved",
"Ownership changed during the save. Reopen the editor and retry.",
"The saved appearance was reloaded. This appearance operation does not change stored items.",
null);
}
 if(status)
 {
 status.text=saved
 ?"Appearance saved automatically."
 :"Appearance unchanged: ownership was lost. Reopen after gaining ownership.";
 }
        }
    }
}

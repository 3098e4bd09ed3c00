/*
 * Lets a server or admin choose a construction cost preset for one registered storage piece, and
 * makes each placed copy refund what it actually cost. Bind and Register feed Apply, which turns
 * the chosen preset into requirements on the blueprint and refreshes the build ghost. Install's
 * Harmony hooks record the piece's cost when the local player places it. They store that cost on
 * the new object's ZDO once its creator is set, and on deconstruction swap it in for the refund
 * before restoring the live cost. MaterialBuildCostPending retries the ZDO write while the local
 * client does not yet own the object.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
namespace DynamicStorageMaterials;
internal static class MaterialBuildCosts
{
	/// <summary>
	/// ZDO key for the encoded recipe a piece was built with; Refund reads it back.
	/// </summary>
	internal const string ReceiptKey = "DSM.ConstructionRecipe.V1";
	private static ConfigEntry<string> selected;
	private static Piece blueprint;
	/// <summary>
	/// Set only after every Install patch is applied; until then CanEdit is false and Apply rejects
	/// any preset other than Current.
	/// </summary>
	private static bool hooksAvailable;
	/// <summary>
	/// Recipe captured by the PlacePiece prefix for the SetCreator postfix of the same call. It is
	/// kept per thread, and saved and restored around each placement so a nested PlacePiece cannot
	/// leak its state.
	/// </summary>
	[ThreadStatic] private static Placement active;

	internal static string Selected => selected?.Value ?? "Current";
	internal static bool CanEdit => hooksAvailable && ZNet.instance && (ZNet.instance.IsServer() || SynchronizationManager.Instance.PlayerIsAdmin);

	internal static void Bind(ConfigFile config)
	{
		selected = config.BindConfig("General Settings", "Material Storage build cost", "Current",
			"Server/admin controlled. Applies only to new Material Storage builds. Current:10 fine wood+2 bronze; Iron:10 fine wood+2 iron; Black metal:10 fine wood+2 black metal; Free:no construction resources. Existing construction refunds and stored contents are preserved.",
			true, 80, new AcceptableValueList<string>("Current", "Free", "Iron", "Black metal"));
		selected.SettingChanged += (_, _) => Apply();
	}

	internal static bool Set(string value)
	{
		if (!CanEdit || !MaterialBuildCostRules.Known(value)) return false;
		// Resolving first makes a recipe whose items cannot be found throw before the config value
		// is changed.
		Resolve(MaterialBuildCostRules.Recipe(value));
		selected.Value = value;
		return true;
	}

	internal static void Register(Piece value) { blueprint = value; Apply(); }

	private static void Apply()
	{
		if (!blueprint) return;
		try
		{
			// Without the refund hooks, a piece would be refunded from the live blueprint, so only
			// Current is allowed; the exception is logged and the blueprint keeps its previous
			// resources.
			if (!hooksAvailable && Selected != "Current") throw new InvalidOperationException("Construction refund hooks are unavailable; keep Current costs.");
			blueprint.m_resources = Resolve(MaterialBuildCostRules.Recipe(Selected));
			MaterialBuildMenu.RefreshRecipe();
		}
		catch (Exception e) { Jotunn.Logger.LogError("Material Storage build cost not applied: " + e.GetBaseException().Message); }
	}

	private static Piece.Requirement[] Resolve(MaterialBuildCostRules.Resource[] resources)
	{
		return resources.Select(resource =>
		{
			// ObjectDB is preferred once it exists; before that, for example during registration,
			// the prefab comes from PrefabManager. Any missing item aborts the whole resolution.
			GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(resource.Prefab) : PrefabManager.Instance.GetPrefab(resource.Prefab);
			ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
			if (!item) throw new InvalidOperationException("Construction resource unavailable: " + resource.Prefab);
			return new Piece.Requirement { m_resItem = item, m_amount = resource.Amount, m_amountPerLevel = resource.PerLevel, m_recover = resource.Recover };
		}).ToArray();
	}

	internal static void Install(Harmony harmony)
	{
		MethodInfo place = AccessTools.Method(typeof(Player), "PlacePiece", new[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) });
		MethodInfo resources = AccessTools.Method(typeof(Piece), "DropResources", new[] { typeof(HitData) });
		MethodInfo[] ownership = typeof(Piece).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
			.Where(m => m.Name == "SetCreator" && m.GetParameters().Length != 0 && m.GetParameters()[0].ParameterType == typeof(long)).ToArray();
		// No patch is applied unless all three targets are found.
		if (place == null || resources == null || ownership.Length == 0) throw new MissingMethodException("Construction recipe hooks unavailable.");
		harmony.Patch(place, prefix: new HarmonyMethod(typeof(MaterialBuildCosts), nameof(Begin)), finalizer: new HarmonyMethod(typeof(MaterialBuildCosts), nameof(Finish)));
		// Every SetCreator overload whose first parameter is a long gets the postfix.
		foreach (MethodInfo method in ownership) harmony.Patch(method, postfix: new HarmonyMethod(typeof(MaterialBuildCosts), nameof(Created)));
		harmony.Patch(resources, prefix: new HarmonyMethod(typeof(MaterialBuildCosts), nameof(Refund)), finalizer: new HarmonyMethod(typeof(MaterialBuildCosts), nameof(RefundFinished)));
		hooksAvailable = true;
	}

	private sealed class Placement
	{
		internal string Recipe;
		/// <summary>
		/// Stops the recipe being saved twice when SetCreator runs more than once in one placement.
		/// </summary>
		internal bool Written;
	}

	private static void Begin(Player __instance, Piece __0, Vector3 __1, out Placement __state)
	{
		// The outer value goes into Harmony state for Finish and active is cleared, so placing
		// another piece never reuses a stale recipe.
		__state = active;
		active = null;
		if (!__instance || __instance != Player.m_localPlayer || !__0 || !__0.GetComponent<MaterialBarrelStorage>()) return;
		try
		{
			// Snapshots the cost the piece has at this moment, so a later preset change does not
			// alter what this build refunds. Null entries and entries without an item are dropped.
			MaterialBuildCostRules.Resource[] existing = (__0.m_resources ?? Array.Empty<Piece.Requirement>())
				.Where(r => r != null && r.m_resItem).Select(r => new MaterialBuildCostRules.Resource
				{
					Prefab = Utils.GetPrefabName(r.m_resItem.name), Amount = r.m_amount, PerLevel = r.m_amountPerLevel, Recover = r.m_recover
				}).ToArray();
			active = new Placement { Recipe = MaterialBuildCostRules.Encode(existing) };
		}
		catch (Exception e) { Jotunn.Logger.LogError("Material Storage construction recipe could not be recorded: " + e.GetBaseException().Message); }
	}

	/// <summary>
	/// Runs even when PlacePiece throws, restoring the outer placement and passing the exception on
	/// unchanged.
	/// </summary>
	private static Exception Finish(Exception __exception, Placement __state) { active = __state; return __exception; }

	private static void Created(Piece __instance)
	{
		Placement p = active;
		// Acts only inside a tracked placement, only once per placement, and only for the storage
		// piece.
		if (p == null || p.Written || !__instance || !__instance.GetComponent<MaterialBarrelStorage>()) return;
		try
		{
			// TrySave fails while this client does not own the ZDO; the pending component then
			// keeps retrying.
			if (!TrySave(__instance, p.Recipe)) MaterialBuildCostPending.Schedule(__instance, p.Recipe);
		}
		catch (Exception e) { MaterialBuildCostPending.Schedule(__instance, p.Recipe); Jotunn.Logger.LogError("Construction recipe save queued after an error: " + e.GetBaseException().Message); }
		p.Written = true;
	}

	internal static bool TrySave(Piece piece, string recipe)
	{
		ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
		// Only the owner writes the ZDO, and reading the value back confirms the write before
		// success is reported.
		if (!view || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null) return false;
		view.GetZDO().Set(ReceiptKey, recipe);
		return view.GetZDO().GetString(ReceiptKey, "") == recipe;
	}

	private static bool Refund(Piece __instance, out Piece.Requirement[] __state)
	{
		__state = null;
		if (!__instance || !__instance.GetComponent<MaterialBarrelStorage>()) return true;
		ZNetView view = __instance.GetComponent<ZNetView>();
		if (!view || !view.IsValid() || view.GetZDO() == null) return true;
		// Keeps the live requirements so RefundFinished can put them back after DropResources.
		__state = __instance.m_resources;
		try
		{
			string encoded = view.GetZDO().GetString(ReceiptKey, "");
			MaterialBuildCostPending pending = __instance.GetComponent<MaterialBuildCostPending>();
			// A recipe still waiting in the pending component covers the gap before the ZDO write
			// lands.
			if (encoded.Length == 0 && pending) encoded = pending.Recipe;
			__instance.m_resources = RefundRecipe(encoded);
			return true;
		}
		catch (Exception e)
		{
			Jotunn.Logger.LogError("Material Storage construction refund unavailable; stored-content handling unchanged: " + e.GetBaseException().Message);
			// Returning false skips the original DropResources, so nothing is refunded when the
			// recorded recipe cannot be decoded or resolved; RefundFinished still restores the
			// requirements.
			return false;
		}
	}

	private static Piece.Requirement[] RefundRecipe(string encoded)
	{
		MaterialBuildCostRules.Resource[] resources;
		// A piece with no recorded recipe is treated as built at the Current cost.
		if (encoded.Length == 0) resources = MaterialBuildCostRules.Recipe("Current");
		else if (!MaterialBuildCostRules.Decode(encoded, out resources, out string error)) throw new InvalidOperationException(error);
		// Only recoverable entries with a positive amount are refunded. For example, 10 fine wood
		// and 2 bronze, both marked Recover, yield two requirements, while an entry with Amount 0
		// is dropped.
		return Resolve(resources.Where(r => r.Recover && r.Amount > 0).ToArray());
	}

	private static Exception RefundFinished(Piece __instance, Piece.Requirement[] __state, Exception __exception)
	{
		if (__instance && __state != null) __instance.m_resources = __state;
		return __exception;
	}
}

internal sealed class MaterialBuildCostPending : MonoBehaviour
{
	internal string Recipe;
	private Piece piece;
	private float deadline;
	internal static void Schedule(Piece piece, string recipe)
	{
		MaterialBuildCostPending pending = piece.GetComponent<MaterialBuildCostPending>();
		if (!pending) pending = piece.gameObject.AddComponent<MaterialBuildCostPending>();
		// Rescheduling reuses an existing component, replaces its recipe and restarts the 8 second
		// window. The window is measured in unscaled time, so time-scale changes do not stretch or
		// shrink it.
		pending.piece = piece; pending.Recipe = recipe; pending.deadline = Time.unscaledTime + 8f; pending.enabled = true;
	}

	private void Update()
	{
		try
		{
			if (MaterialBuildCosts.TrySave(piece, Recipe))
			{
				// On success the component is removed, since the ZDO now holds the recipe.
				enabled = false;
				Destroy(this);
			}
			else if (Time.unscaledTime >= deadline)
			{
				// On timeout the component is only disabled, so its Recipe stays available to
				// Refund as a fallback.
				enabled = false;
				Jotunn.Logger.LogError("Material Storage construction recipe was not confirmed saved before the ownership timeout.");
			}
		}
		catch (Exception e)
		{
			enabled = false;
			Jotunn.Logger.LogError("Material Storage construction recipe save failed: " + e.GetBaseException().Message);
		}
	}
}

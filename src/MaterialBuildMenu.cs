/*
 * Keeps the storage piece usable from the build menu. A piece table that holds the piece but lacks
 * its category gets that category added, and the placement ghost is rebuilt when the piece is
 * selected or its cost changes. Each hook acts only for the local player and only when the
 * registered piece is involved. Private Player members are reached by reflection, and any failure
 * is logged once and otherwise ignored.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace DynamicStorageMaterials;
internal static class MaterialBuildMenu
{
	private static readonly FieldInfo buildPieces = AccessTools.Field(typeof(Player), "m_buildPieces");
	private static readonly FieldInfo placementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
	private static readonly MethodInfo setupGhost = AccessTools.Method(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes);
	private static Piece piece;
	private static bool warned;

	internal static void Register(Piece value) { piece = value; }

	/// <summary>
	/// Rebuilding the ghost makes a cost change from MaterialBuildCosts.Apply show while the piece
	/// is selected.
	/// </summary>
	internal static void RefreshRecipe()
	{
		Player player = Player.m_localPlayer;
		if (!player || !piece) return;
		if (buildPieces?.GetValue(player) is PieceTable table && table && table.GetSelectedPiece() == piece) setupGhost?.Invoke(player, null);
	}

	internal static void Install(Harmony harmony)
	{
		try
		{
			MethodInfo mode = AccessTools.Method(typeof(Player), "SetPlaceMode");
			// Priority First runs this ahead of other SetPlaceMode postfixes, so they already see
			// the added category.
			if (mode != null) harmony.Patch(mode, postfix: new HarmonyMethod(typeof(MaterialBuildMenu), nameof(PrepareCategory)) { priority = Priority.First });
			MethodInfo select = AccessTools.Method(typeof(Player), "SetSelectedPiece", new[] { typeof(Vector2Int) });
			if (select != null) harmony.Patch(select, postfix: new HarmonyMethod(typeof(MaterialBuildMenu), nameof(SelectionGhost)));
			// Priority Last applies the preview preparation after other postfixes have changed the
			// new ghost.
			if (setupGhost != null) harmony.Patch(setupGhost, postfix: new HarmonyMethod(typeof(MaterialBuildMenu), nameof(CentreGhostContact)) { priority = Priority.Last });
		}
		catch (Exception e) { Warn(e); }
	}

	private static void CentreGhostContact(Player __instance)
	{
		if (!__instance || __instance != Player.m_localPlayer) return;
		try
		{
			if (!(buildPieces?.GetValue(__instance) is PieceTable table) || !table || !piece || table.GetSelectedPiece() != piece) return;
			MaterialPlacementPreview.Prepare(placementGhost?.GetValue(__instance) as GameObject, false);
		}
		catch (Exception e) { Warn(e); }
	}

	private static void PrepareCategory(Player __instance, PieceTable __0)
	{
		try
		{
			if (!__instance || __instance != Player.m_localPlayer || !piece || !__0 || __0.m_pieces == null || __0.m_categories == null || __0.m_categoryLabels == null || !__0.m_pieces.Contains(piece.gameObject)) return;
			// Returns early when the category is already listed, so repeated SetPlaceMode calls
			// add it and its label only once.
			if (__0.m_categories.Contains(piece.m_category)) return;
			__0.m_categories.Add(piece.m_category);
			__0.m_categoryLabels.Add("$jotunn_cat_dynamic_storage");
		}
		catch (Exception e) { Warn(e); }
	}

	private static void SelectionGhost(Player __instance, Vector2Int __0)
	{
		if (!__instance || __instance != Player.m_localPlayer || !piece) return;
		try
		{
			if (!(buildPieces?.GetValue(__instance) is PieceTable table) || !table || table.GetPiece(__0) != piece) return;
			// Moves the table's selection to the chosen cell when the two differ, so the check
			// below sees the piece.
			if (table.GetSelectedIndex() != __0) table.SetSelected(__0);
			if (table.GetSelectedPiece() != piece) return;
			GameObject ghost = placementGhost?.GetValue(__instance) as GameObject;
			// A ghost whose name already matches the piece prefab is kept rather than rebuilt.
			if (ghost && ghost.name == piece.gameObject.name) return;
			setupGhost?.Invoke(__instance, null);
		}
		catch (Exception e) { Warn(e); }
	}

	private static void Warn(Exception e)
	{
		// Only the first error is logged, so a hook that fails on every call does not flood the
		// log.
		if (warned) return;
		warned = true;
		Jotunn.Logger.LogError("Materials build-menu compatibility refresh skipped: " + e.GetBaseException().Message);
	}
}

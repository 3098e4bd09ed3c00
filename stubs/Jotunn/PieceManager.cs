// Stand-in for Jotunn: PieceManager (custom pieces put into the game's piece tables and build-menu categories, piece registration event).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PieceManager
    {
        private static PieceManager instance;
        public static PieceManager Instance => instance ??= new PieceManager();

        /// <summary>Raised when the pieces are in their tables (the host calls FirePiecesRegistered).</summary>
        public static event Action OnPiecesRegistered;

        /// <summary>Puts every added piece (again, idempotently) into its table, then raises OnPiecesRegistered.</summary>
        public static void FirePiecesRegistered()
        {
            foreach (CustomPiece piece in Instance.pieces) Instance.Register(piece);
            OnPiecesRegistered?.Invoke();
        }

        private readonly List<CustomPiece> pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> customCategories = new Dictionary<string, Piece.PieceCategory>();

        /// <summary>
        /// Registers the piece's prefab and puts it into its piece table now if the table exists
        /// (otherwise when pieces are registered). False for an invalid piece or a name already added
        /// (pieces whose prefab was destroyed no longer count).
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid())
            {
                Logger.LogWarning("Custom piece " + customPiece + " is not valid.");
                return false;
            }
            pieces.RemoveAll(p => !p.PiecePrefab);
            if (pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.LogWarning("Custom piece " + customPiece + " already added.");
                return false;
            }
            pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            Register(customPiece);
            return true;
        }

        /// <summary>The game's PieceTable named name, or "_" + name + "PieceTable" (e.g. "Hammer" -> "_HammerPieceTable").</summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string tableName = name.StartsWith("_", StringComparison.Ordinal) ? name : "_" + name + "PieceTable";
            return Utils.LoadedObjects.Find<PieceTable>(tableName) ?? Utils.LoadedObjects.Find<PieceTable>(name);
        }

        /// <summary>The game's category of that name, or a custom category numbered after the game's own.</summary>
        public Piece.PieceCategory GetPieceCategory(string name)
        {
            if (Enum.TryParse(name, true, out Piece.PieceCategory known) && Enum.IsDefined(typeof(Piece.PieceCategory), known)) return known;
            if (!customCategories.TryGetValue(name, out Piece.PieceCategory custom))
            {
                int next = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Concat(customCategories.Values.Select(v => (int)v)).Max() + 1;
                customCategories[name] = custom = (Piece.PieceCategory)next;
            }
            return custom;
        }

        private void Register(CustomPiece piece)
        {
            if (!piece.PiecePrefab || !piece.Piece) return;
            if (!string.IsNullOrEmpty(piece.Category)) piece.Piece.m_category = GetPieceCategory(piece.Category);
            PieceTable table = GetPieceTable(piece.PieceTable);
            if (table && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }
    }
}

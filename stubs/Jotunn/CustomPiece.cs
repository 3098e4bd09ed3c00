// Stand-in for Jotunn: CustomPiece, a piece prefab with the piece table and build-menu category it goes into.
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        /// <summary>Piece table name, e.g. "Hammer" or "_HammerPieceTable".</summary>
        public string PieceTable { get; set; }
        /// <summary>Build-menu category name; applied to the Piece when the piece is registered.</summary>
        public string Category { get; set; }
        public string Usage { get; set; }
        public bool FixReference { get; set; }

        public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceTable;
            FixReference = fixReference;
        }

        /// <summary>Applies the config to the prefab's Piece and takes the config's table and category.</summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, Configs.PieceConfig pieceConfig)
            : this(piecePrefab, pieceConfig.PieceTable, fixReference)
        {
            Category = pieceConfig.Category;
            Usage = pieceConfig.Usage;
            pieceConfig.Apply(piecePrefab);
        }

        public bool IsValid() => PiecePrefab && Piece && !string.IsNullOrEmpty(PieceTable);

        public override string ToString() => PiecePrefab ? PiecePrefab.name : "(no prefab)";
    }
}

/*
 * Holds one layout piece's settings in public fields, with no behaviour of its own: ids, source
 * path, operation, material, texture, colour, UV, solidity and rope settings.
 */
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    public class AirportRemixedPiece : MonoBehaviour
    {
        public string id;
        public string group;
        public string source;
        public string op;
        public string material;
        public string texture;
        public bool hasTexture;
        public bool hasColor;
        public Color color;
        public bool hasUv;
        public Vector2 offset;
        /// <summary>
        /// Tile defaults to (1,1), while offset defaults to zero.
        /// </summary>
        public Vector2 tile = Vector2.one;
        public bool solid;
        public bool keepVanilla;
        public string ropeKind;
        public float ropeLength;
    }
}

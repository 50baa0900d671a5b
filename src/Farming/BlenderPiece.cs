/*
 * Holds one blender piece's labels and builds its prefab and icon asset paths under a shared root
 * folder.
 */
using UnityEngine;

namespace Fenvelor.Farming
{
    internal sealed class BlenderPiece
    {
        private const string Root = "assets/fenvelor/blender/";
        internal readonly string Label;
        internal readonly string Resource;
        internal readonly string Model;
        internal readonly string Icon;
        internal readonly string Visual;
        internal readonly (string Child, Color Color)[] Lit;

        internal BlenderPiece(string label, string resource, string path, string visual, params (string, Color)[] lit)
        {
            // A path of "bowl" gives Root + "bowl.prefab" and Root + "bowlicon.png"; Lit keeps the
            // caller's array of child names paired with colors.
            Label = label; Resource = resource; Model = Root + path + ".prefab"; Icon = Root + path + "icon.png"; Visual = visual; Lit = lit;
        }
    }
}

/*
 * Replaces the disease's status icon with a custom texture, cached statically, and falls back to
 * the base icon if the texture is not found.
 */
using UnityEngine;
using Verse;

namespace NecroticFever
{
    public class Hediff_NecroticFever : HediffWithComps
    {
        /// <summary>
        /// Shared by all instances; while the texture is missing it stays null and is requested
        /// again on each access.
        /// </summary>
        private static Texture2D _icon;
        private static Texture2D Icon
        {
            get
            {
                // Loads the gameview icon
                if (_icon == null)
                    _icon = ContentFinder<Texture2D>.Get("UI/Icons/NecroticFever", false);
                return _icon;
            }
        }

        public override TextureAndColor StateIcon
        {
            get
            {
                var tex = Icon;
                if (tex != null)
                    return new TextureAndColor(tex, Color.white);
                return base.StateIcon; // default icon if load fails
            }
        }
    }
}

using UnityEngine;

namespace LORVIBEX.UI
{
    /// <summary>
    /// A utility class for the <see cref="ExampleImageVB"/>, which does simple one way data-binding
    /// from a props variable to the UI.
    /// </summary>
    public static class ExampleImageManager
    {
        /// <summary>
        /// Given the string id of a sprite, return the sprite.
        /// This id can be of the form [Resources Folder]/[sprite ident].[idx], where `[idx]` designates
        /// a specific sprite, if there are multiple images associated with one ident.
        /// </summary>
        public static Sprite GetSprite(string id)
        {
            var resFolderName = id;
            var idx = 0;
            // Only the first dot splits: "Icons/Hero.2" gives folder "Icons/Hero" and index 2,
            // while "a.b.c" gives "a" and "b.c", which fails to parse.
            var split = id.Split(new char[] {'.'}, 2);
            if (split.Length > 1)
            {
                resFolderName = split[0];
                // If parsing fails, idx is left at 0, so the first sprite is used.
                int.TryParse(split[1], out idx);
            }

            var sprites = Resources.LoadAll<Sprite>(resFolderName);
            if (sprites == null || sprites.Length == 0)
            {
                return null;
            }
            // Out-of-range indexes are clamped: -1 gives the first sprite, and 9 with three
            // sprites gives the last.
            if (idx < 0)
            {
                return sprites[0];
            } 
            
            if (idx >= sprites.Length)
            {
                return sprites[sprites.Length - 1];
            }

            return sprites[idx];
        }
    }
}

/*
 * Keeps parsed material library definitions in one static dictionary keyed by the exact URL
 * string, shared by all worlds until Clear is called.
 */
using System.Collections.Generic;
using System.IO;
using BELRAVEL.Content.Reading;
using BELRAVEL.Graphics.Materials;

namespace BELRAVEL.Framework.Worlds
{
    //! Cache of world material libraries.
    public static class WorldMaterialLibraryCache
    {
        private static Dictionary<string, MaterialLibraryDefinition> mCache =
            new Dictionary<string, MaterialLibraryDefinition>();

        //! Clear cache.
        public static void Clear()
        {
            mCache.Clear();
        }

        //! Get material library from the cache.
        public static MaterialLibraryDefinition GetMaterialLibrary(string _materialLibraryUrl)
        {
            MaterialLibraryDefinition materialLibraryDefinition;
            // On a miss the asset is opened through the AssetManager and parsed immediately; if
            // opening or parsing throws, nothing is cached, and a URL spelled differently loads
            // and caches a second copy.
            if (!mCache.TryGetValue(_materialLibraryUrl, out materialLibraryDefinition))
            {
                using (Stream stream = Singleton<AssetManager>.GetInstance().OpenAsset(_materialLibraryUrl))
                {
                    materialLibraryDefinition = MaterialLibraryDefinition.LoadFromXml(stream);
                }
                mCache.Add(_materialLibraryUrl, materialLibraryDefinition);
            }

            return materialLibraryDefinition;
        }
    }
}

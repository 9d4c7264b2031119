/*
 * Rebinds the normal materials of the Super Herby, Herby and Troy models for an energy mode; the
 * attack and daze states call it to undo their temporary colors. Each method clears the glow and
 * body slots, binds the shared GBufferSkinned material to the body, then adds a mode-specific body
 * material and a glow color. Any mode other than Red gets the blue set.
 */
using BELRAVEL.Framework.Graphics;
using Microsoft.Xna.Framework;


namespace Game.Gameplay.NPCs
{
    static class NPCMaterialHelper
    {
        public static void SetSuperHerbyMaterials(EnergyMode _energyMode, SceneModel _sceneModel)
        {
            // Clearing first matters because BindMaterial adds to a slot, as the two binds to the
            // body slot below show; without it, the attack colors would stay bound.
            _sceneModel.ClearMaterials("Glow");
            _sceneModel.ClearMaterials("Herby");

            Vector4 lGlowColor = new Vector4(0.2f, 0.0f, 0.0f, 0.0f);
            // BindMaterial's result is indexed, and element 0 receives the vector. All three
            // methods use this same value.
            _sceneModel.BindMaterial("Herby", "GBufferSkinned")[0] = lGlowColor;

            if (_energyMode == EnergyMode.Red)
            {
                _sceneModel.BindMaterial("Herby", "BennyRed")[0] = new Vector4(0.5f, 2.0f, 0.0f, 0.0f);
                _sceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 0.5f, 0.5f, 0.0f);
            }
            else
            {
                _sceneModel.BindMaterial("Herby", "BennyBlue")[0] = new Vector4(0.5f, 2.0f, 0.0f, 0.0f);
                _sceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(0.2f, 1.0f, 1.0f, 0.0f);
            }
        }


        public static void SetHerbyMaterials(EnergyMode _energyMode, SceneModel _sceneModel)
        {
            // These are the same steps as SetSuperHerbyMaterials, using the Herby body materials.
            _sceneModel.ClearMaterials("Glow");
            _sceneModel.ClearMaterials("Herby");

            Vector4 lGlowColor = new Vector4(0.2f, 0.0f, 0.0f, 0.0f);
            _sceneModel.BindMaterial("Herby", "GBufferSkinned")[0] = lGlowColor;

            if (_energyMode == EnergyMode.Red)
            {
                _sceneModel.BindMaterial("Herby", "HerbyRed")[0] = new Vector4(0.5f, 2.0f, 0.0f, 0.0f);
                _sceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 0.5f, 0.5f, 0.0f);
            }
            else
            {
                _sceneModel.BindMaterial("Herby", "HerbyBlue")[0] = new Vector4(0.5f, 2.0f, 0.0f, 0.0f);
                _sceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(0.2f, 1.0f, 1.0f, 0.0f);
            }
        }


        public static void SetTroyMaterials(EnergyMode _energyMode, SceneModel _sceneModel)
        {
            // These are the same steps again for the Troy model, whose body slot is named Troy
            // instead of Herby.
            _sceneModel.ClearMaterials("Glow");
            _sceneModel.ClearMaterials("Troy");

            Vector4 lGlowColor = new Vector4(0.2f, 0.0f, 0.0f, 0.0f);
            _sceneModel.BindMaterial("Troy", "GBufferSkinned")[0] = lGlowColor;

            if (_energyMode == EnergyMode.Red)
            {
                _sceneModel.BindMaterial("Troy", "TroyRed")[0] = new Vector4(0.5f, 2.0f, 0.0f, 0.0f);
                _sceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(1.0f, 0.5f, 0.5f, 0.0f);
            }
            else
            {
                _sceneModel.BindMaterial("Troy", "TroyBlue")[0] = new Vector4(0.5f, 2.0f, 0.0f, 0.0f);
                _sceneModel.BindMaterial("Glow", "SkinnedColoredOpaque")[0] = new Vector4(0.2f, 1.0f, 1.0f, 0.0f);
            }
        }
    }
}

/*
 * Shows player energy and lives on a HUD world. InitializeAfterLoad, called once the world has
 * loaded, sets a fixed camera and looks up the energy cell and head models by name. SetData,
 * called with the current values, shows and colours one cell per energy point and one head per
 * life, and hides the rest.
 */
using System.Collections.Generic;

using BELRAVEL;
using BELRAVEL.Content.Reading;
using BELRAVEL.Dynamics;
using BELRAVEL.Graphics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

using Game.Gameplay.Players;

namespace Game.Gameplay
{
    sealed class HUDManager
    {

        readonly StaticModel[] mEnergyCellModels;
        /// <summary>
        /// Two head models, one per life that can be shown.
        /// </summary>
        StaticModel[] mLifeModels;

        public HUDManager()
        {
            mEnergyCellModels = new StaticModel[Player.MaxEnergy];
            mLifeModels = new StaticModel[2];
        }

        public void InitializeAfterLoad(World _world)
        {

            // Setup camera
            Vector3 position = new Vector3(0.610f, -6.975f, 28.914f);
            // Fixed view of the HUD from this position, with a small tilt about the X axis.
            Quaternion orientation = new Quaternion(-0.053f, 0f, 0f, 1f);
            _world.mGraphicsScene.mCamera = new FixedCamera(ref position, ref orientation);

            Dictionary<string, WorldStaticModel> staticModels = _world.mWorldStaticModels;

            // Find energy cell models

            for (int i = 0; i < mEnergyCellModels.Length; i++)
            {

                string cellName = "BatteryCell_" + i;
                // Indexing throws KeyNotFoundException if any cell from BatteryCell_0 up to
                // MaxEnergy - 1 is missing.
                mEnergyCellModels[i] = staticModels[cellName].mStaticModel;

            }

            // Find life models

            for (int i = 0; i < 2; i++)
            {

                string lifeName = "AidenHead_" + i;
                WorldStaticModel worldStaticModel = staticModels[lifeName];
                StaticModel staticModel = worldStaticModel.mStaticModel;
                // Heads start hidden and play their idle clip in a loop, so SetData only has to
                // toggle their visibility.
                staticModel.mRenderOptions = RenderOptions.None;
                worldStaticModel.mAnimation.PlayClip("Idle", true, 0f, 0f);
                mLifeModels[i] = staticModel;

            }

            

        }

        public void SetData(
            int _energy,
            int _lifeCount)
        {

            StaticModel[] energyCellModels = mEnergyCellModels;

            // Calculate intensities

            Vector4 chargedCellColor;
            float length = (float)energyCellModels.Length;
            // Amount runs from 0 with one cell to 7/8 at a full eight cells, e.g. 4 cells give 4/8
            // - 1/8 = 0.375. SmoothStep blends from the depleted colour toward the full-charge
            // colour as energy grows.
            float interpolationAmount = (float)_energy / length - (1f / length);
            Vector4 fullyDepletedColor = new Vector4(0.65f, 0f, 0f, 1f);
            Vector4 fullChargeColor = new Vector4(0f, 0.8f, 0f, 1f);
            // For example, with eight cells and full energy, an amount of 0.875 eases to about
            // 0.957, giving roughly (0.03, 0.77, 0, 1), close to the full-charge green.
            Vector4.SmoothStep(ref fullyDepletedColor, ref fullChargeColor, interpolationAmount, out chargedCellColor);

            // Charged cells

            for (int i = 0; i < _energy; i++)
            {

                StaticModel cell = energyCellModels[i];
                cell.mRenderOptions = RenderOptions.Render;

                Vector4[] colors = cell.GetMaterialBindingInputs("Material", "BasicColoredOpaque");
                // Every charged cell gets the same colour, so the whole bar changes shade as
                // energy drops rather than fading cell by cell.
                colors[0] = chargedCellColor;

            }

            // Depleted cells

            for (int i = _energy; i < energyCellModels.Length; i++)
            {
                // Cells from _energy upward are hidden; an energy of 0 hides all of them.
                energyCellModels[i].mRenderOptions = RenderOptions.None;
            }

            // Aiden head models

            StaticModel[] lifeModels = mLifeModels;

            for (int i = 0; i < _lifeCount; i++)
            {
                lifeModels[i].mRenderOptions = RenderOptions.Render;
            }

            // Heads from _lifeCount upward are hidden, so a count of 1 shows only the first head.
            for (int i = _lifeCount; i < lifeModels.Length; i++)
            {
                lifeModels[i].mRenderOptions = RenderOptions.None;
            }

        }

    }

}

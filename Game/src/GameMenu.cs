/*
 * Drives a vertical menu whose items and cursor are dynamic models looked up by name in a menu
 * world. The constructor collects up to three items, places the cursor on the first and records
 * whether a basic button is already held. Each Update call does one of two things: it animates the
 * cursor toward the committed item, growing that item and shrinking the one it left, or, once the
 * cursor has arrived, it reads up and down moves and confirm or cancel. Input is ignored while the
 * cursor is moving, and a move only starts a new transition, so callers keep calling Update every
 * frame until it returns Confirm or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using BELRAVEL;
using BELRAVEL.Framework.Input;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using BELRAVEL.Dynamics;
using BELRAVEL.Graphics;
using BELRAVEL.Content;
using BELRAVEL.Content.Reading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;

using Game.Gameplay;

namespace Game
{
    sealed class GameMenu
    {

        /// <summary>
        /// Item models in menu order. The array is static, so every GameMenu shares it, and each
        /// constructor overwrites the entries it finds in its own world.
        /// </summary>
        static readonly DynamicModel[] mMenuItemModels = new DynamicModel[3];
        readonly DynamicModel mMenuCursorModel;

        /// <summary>
        /// True while a basic button that was down when the menu was built is still held. Confirm
        /// and cancel are ignored until it is released, so the press that opened the menu does not
        /// also pick an item.
        /// </summary>
        bool mButtonIsHeld;
        ushort mSelection;
        /// <summary>
        /// Item the cursor is leaving, which is shrunk back during the transition; ushort.MaxValue
        /// means there is none, as on the first transition.
        /// </summary>
        ushort mPreviousSelection;
        readonly SoundManager mSoundManager;
        /// <summary>
        /// Number of consecutive Menu_Item_N models found from Menu_Item_0 upward; it bounds
        /// downward moves.
        /// </summary>
        readonly ushort mMenuItemCount;
        /// <summary>
        /// Starts true so the first Update snaps the cursor onto item 0 and gives it the selected
        /// scale before any input is read.
        /// </summary>
        bool mCursorInTransition;
        GameplayInput mInput;

        public GameMenu(
            World _menuWorld,
            SoundManager _soundManager,
            GameplayInput _input)
        {
            mSoundManager = _soundManager;
            mInput = _input;
            mPreviousSelection = ushort.MaxValue;
            mCursorInTransition = true;

            mButtonIsHeld = _input.IsAnyInBuffer(GameInputs.Basic);

            Dictionary<string, WorldDynamicModel> worldDynamicModels = _menuWorld.mWorldDynamicModels;
            mMenuCursorModel = worldDynamicModels["Menu_Selector"].mDynamicModel;

            // Stops at the first missing index, so items must be numbered without gaps: with only
            // Menu_Item_0 and Menu_Item_2 present, the count is 1.
            for (int i = 0; i < mMenuItemModels.Length; i++)
            {

                string itemName = "Menu_Item_" + i;
                WorldDynamicModel worldDynamicModel;

                if (!worldDynamicModels.TryGetValue(itemName, out worldDynamicModel))
                {
                    break;
                }
                mMenuItemModels[i] = worldDynamicModel.mDynamicModel;
                mMenuItemCount++;

            }

            // Puts the cursor straight on item 0's target, so the first transition is already
            // within the threshold and finishes in one call. Requires Menu_Item_0 to exist.
            GetTargetPosition(
                ref mMenuItemModels[0].mTransformedObject.mInternalTransform,
                out mMenuCursorModel.mTransformedObject.mInternalTransform.mTranslation);

        }

        public ushort Selection
        {
            get
            {
                return (mSelection);
            }
        }

        public GameMenuResult Update(
            ref float _deltaTime)
        {
            DynamicModel[] menuItemModels = mMenuItemModels;

            GameplayInput input = mInput;
            // Only ever goes from true to false: once the held button is released, the flag stays
            // cleared for this menu.
            if (mButtonIsHeld)
            {
                mButtonIsHeld = input.IsAnyInBuffer(GameInputs.Basic);
            }

            int selection = mSelection;

            // Translate select
            if (mCursorInTransition)
            {

                TransformedObject selectorTransformedObject = mMenuCursorModel.mTransformedObject;
                TransformedObject selectedTransformedObject = menuItemModels[selection].mTransformedObject;
                TransformedObject previousTransformedObject =
                    mPreviousSelection == ushort.MaxValue ? null : menuItemModels[mPreviousSelection].mTransformedObject;

                Vector3 selectedTarget;
                GetTargetPosition(ref selectedTransformedObject.mInternalTransform, out selectedTarget);

                Vector3 distanceLeft;
                Vector3.Subtract(ref selectedTarget, ref selectorTransformedObject.mInternalTransform.mTranslation, out distanceLeft);

                // A squared distance under 0.00001, about 0.003 units, ends the transition. The
                // cursor and both scales are snapped to their final values, so the easing never
                // has to reach them exactly.
                if (distanceLeft.LengthSquared() < 0.00001f)
                {
                    selectorTransformedObject.mInternalTransform.mTranslation = selectedTarget;
                    selectedTransformedObject.mInternalTransform.mScale = 2f;
                    if (previousTransformedObject != null)
                    {
                        previousTransformedObject.mInternalTransform.mScale = 1.55f;
                    }
                    mCursorInTransition = false;

                }
                else
                {

                    // Factor applied to every velocity this frame: a delta of 16 gives 16 * 0.001
                    // * 5 = 0.08, so the cursor moves by 0.08 times the velocity Decelerate
                    // produces.
                    float deltaScale = _deltaTime * 0.001f * 5f;
                    Vector3 velocity = Vector3.Zero;

                    // Cursor translation

                    float translateMaxSpeed = 20f;
                    float translateRange = 5f;
                    unsafe
                    {
                        // Each axis is handled separately from its remaining distance, with
                        // velocity starting from zero each frame, so the step depends only on how
                        // far the cursor still has to go.
                        BELRAVELUtil.Decelerate(
                            &distanceLeft.X,
                            ref translateRange,
                            ref translateMaxSpeed,
                            ref velocity.X);
                        BELRAVELUtil.Decelerate(
                           &distanceLeft.Y,
                            ref translateRange,
                            ref translateMaxSpeed,
                            ref velocity.Y);
                        BELRAVELUtil.Decelerate(
                           &distanceLeft.Z,
                            ref translateRange,
                            ref translateMaxSpeed,
                            ref velocity.Z);
                    }
                    selectorTransformedObject.mInternalTransform.mTranslation.X += velocity.X * deltaScale;
                    selectorTransformedObject.mInternalTransform.mTranslation.Y += velocity.Y * deltaScale;
                    selectorTransformedObject.mInternalTransform.mTranslation.Z += velocity.Z * deltaScale;

                    // Selected scale

                    float scaleMaxSpeed = 0.5f;
                    float scaleRange = 0.1f;
                    float scaleVelocity = 0f;
                    // The selected item grows toward 2 with a speed cap of 0.5, while the item
                    // left behind returns to the resting 1.55 with a cap of 1, so the old item
                    // settles faster than the new one grows.
                    float distance = 2f - selectedTransformedObject.mInternalTransform.mScale;
                    unsafe
                    {
                        BELRAVELUtil.Decelerate(
                            &distance,
                            ref scaleRange,
                            ref scaleMaxSpeed,
                            ref scaleVelocity);
                    }

                    selectedTransformedObject.mInternalTransform.mScale += scaleVelocity * deltaScale;

                    // Previous scale

                    if (previousTransformedObject != null)
                    {

                        scaleMaxSpeed = 1f;
                        scaleRange = 0.1f;
                        scaleVelocity = 0f;
                        distance = 1.55f - previousTransformedObject.mInternalTransform.mScale;

                        unsafe
                        {
                            BELRAVELUtil.Decelerate(
                                &distance,
                                ref scaleRange,
                                ref scaleMaxSpeed,
                                ref scaleVelocity);
                        }

                        previousTransformedObject.mInternalTransform.mScale += scaleVelocity * deltaScale;

                    }

                }

            }
            // Handle input
            else
            {

                // Down is checked first, so holding both directions moves down; both ends clamp
                // rather than wrap.
                if (input.IsAnyInBuffer(GameInputs.MoveDown))
                {

                    if (selection < mMenuItemCount - 1)
                    {
                        selection++;
                    }

                }
                else if (input.IsAnyInBuffer(GameInputs.MoveUp))
                {

                    if (selection > 0)
                    {
                        selection--;
                    }

                }

                // Confirm and cancel answer the committed selection, the item the cursor is on, so
                // a direction and a confirm in the same frame confirm that item.
                if (!mButtonIsHeld)
                {

                    if (input.IsAnyInBuffer(GameInputs.Confirm))
                    {

                        // Returns the chosen item to its resting scale before leaving. The early
                        // return also discards any direction read in this frame.
                        menuItemModels[mSelection].mTransformedObject.mInternalTransform.mScale = 1.55f;

                        mSoundManager.mEffectsBank.PlayCue("MenuConfirm");

                        return (GameMenuResult.Confirm);

                    }
                    else if (input.IsAnyInBuffer(GameInputs.StartEscape))
                    {

                        menuItemModels[mSelection].mTransformedObject.mInternalTransform.mScale = 1.55f;

                        mSoundManager.mEffectsBank.PlayCue("MenuCancel");

                        return (GameMenuResult.Cancel);

                    }

                }

                // A change plays the toggle cue and starts a transition, which blocks further
                // input until the cursor arrives.
                if (selection != mSelection)
                {

                    mSoundManager.mEffectsBank.PlayCue("MenuToggle");

                    mPreviousSelection = mSelection;
                    mSelection = (ushort)selection;
                    mCursorInTransition = true;

                }

            }

            return (GameMenuResult.None);
        }

        /// <summary>
        /// Target for the cursor. A fixed offset of (0, 0, -0.05), with identity rotation and unit
        /// scale, is combined with the item's transform, and only the resulting translation is
        /// kept.
        /// </summary>
        static void GetTargetPosition(
            ref Transform _base,
            out Vector3 _target)
        {
            Transform targetOffset;
            targetOffset.mOrientation = Quaternion.Identity;
            targetOffset.mScale = 1f;
            targetOffset.mTranslation = new Vector3(0f, 0f, -0.05f);

            Transform result = default(Transform);
            Transform.Combine(
                ref targetOffset,
                ref _base,
                ref result);
            _target = result.mTranslation;

        }

    }

}

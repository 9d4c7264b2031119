/*
 * Adds the level select's "Terminal" tag on top of the base tag handling. Such a model becomes a
 * static collidable prop, controlled by a TerminalStateAgent for its menu index; every other tag
 * goes to WorldProcessor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BELRAVEL.Dynamics;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.Players;
using Game.Gameplay.Props;

namespace Game.LevelSelect
{
    internal sealed class LevelSelectWorldProcessor : WorldProcessor
    {
        #region Constructors

        public LevelSelectWorldProcessor(GameplayContext _gameplayContext)
            : base(_gameplayContext)
        {
            
        }

        #endregion

        protected override void ProcessStaticModelTag(WorldStaticModel _staticModel,
            string _functionName, Dictionary<string, string> _argumentDictionary)
        {
            if (String.Equals(_functionName, "Terminal"))
            {
                _staticModel.mCollidable.mResponseType = CollisionResponseType.Static;
                Prop terminalProp = this.mGameplayContext.GetManager<PropManager>().AddProp(_staticModel.mStaticModel,
                    _staticModel.mAnimation, null, _staticModel.mCollidable, null);

                // The tag must carry menuIndex, and it must parse as a byte in invariant culture,
                // or the lookup or Byte.Parse throws; for example, "256" overflows.
                TerminalStateAgent.ControlProp(terminalProp,
                    Byte.Parse(_argumentDictionary["menuIndex"], CultureInfo.InvariantCulture));

                return;
            }

            base.ProcessStaticModelTag(_staticModel, _functionName, _argumentDictionary);
        }
    }
}

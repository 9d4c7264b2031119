/*
 * Turns tagged models in a loaded level into gameplay objects by switching on the tag's function
 * name. Static-model tags create cannon and flag props and register trinkets. Dynamic-model tags
 * create the ghost player, several NPC kinds and two platform kinds, each handed to a state agent
 * with values from the tag's argument dictionary. Names not handled here go to the base processor.
 * Numbers parse with the invariant culture, so tag values use a dot as the decimal separator on
 * any machine. A missing required key throws from the dictionary lookup, and malformed text throws
 * from the parse.
 */
using System;
using System.Globalization;
using BELRAVEL.Content;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay;
using Game.Gameplay.NPCs;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Microsoft.Xna.Framework;

namespace Game.Level
{
    internal class LevelWorldProcessor : WorldProcessor
    {
        public LevelWorldProcessor(GameplayContext _gameplayContext) : base(_gameplayContext)
        {
        }

        protected override void ProcessStaticModelTag(WorldStaticModel _staticModel, string _functionName,
                                                      System.Collections.Generic.Dictionary<string,
                                                          string> _argumentDictionary)
        {
            GameplayContext context = mGameplayContext;
            // string.Equals compares ordinally and is case-sensitive, so "cannon" would fall
            // through to the base handler.
            if (string.Equals(_functionName, "Cannon"))
            {
                PropManager propManager = context.GetManager<PropManager>();
                // Cannon props keep their collidable but get no dynamic object or collidable
                // attachment.
                Prop cannonProp = propManager.AddProp(_staticModel.mStaticModel, _staticModel.mAnimation, null,
                                                      _staticModel.mCollidable, null);

                // velocityX, velocityY, shootInterval and mode are required; a missing key throws
                // KeyNotFoundException.
                float velocityX = float.Parse(_argumentDictionary["velocityX"],
                                              CultureInfo.InvariantCulture);
                float velocityY = float.Parse(_argumentDictionary["velocityY"],
                                              CultureInfo.InvariantCulture);
                float shootInterval = float.Parse(_argumentDictionary["shootInterval"],
                                                  CultureInfo.InvariantCulture);
                // Enum.Parse is case-sensitive here: the text must match an EnergyMode member name
                // exactly or be a numeric value.
                EnergyMode mode =
                    (EnergyMode) Enum.Parse(typeof (EnergyMode), _argumentDictionary["mode"]);

                // flipInterval is optional and defaults to 0. Given values must fit a ushort (0 to
                // 65535), or the parse throws.
                ushort flipInterval;
                if (_argumentDictionary.ContainsKey("flipInterval"))
                {
                    flipInterval = ushort.Parse(_argumentDictionary["flipInterval"],
                                                CultureInfo.InvariantCulture);
                }
                else
                {
                    flipInterval = 0;
                }

                float startTime;
                if (_argumentDictionary.ContainsKey("startTime"))
                {
                    startTime = float.Parse(_argumentDictionary["startTime"],
                                            CultureInfo.InvariantCulture);
                }
                else
                {
                    startTime = 0;
                }

                // The velocity pair becomes one Vector2; for example, velocityX "2.5" and
                // velocityY "-1" give (2.5, -1).
                CannonStateAgent.ControlProp(cannonProp, new Vector2(velocityX, velocityY), shootInterval, flipInterval,
                                             mode, startTime);
            }
            else if (string.Equals(_functionName, "Trinket"))
            {
                String trinketName;
                // smallFloat must be "True" or "False" in any letter case, or Boolean.Parse
                // throws. A missing key or false selects "Float".
                if (_argumentDictionary.ContainsKey("smallFloat") && Boolean.Parse(_argumentDictionary["smallFloat"]))
                    trinketName = "SmallFloat";
                else
                    trinketName = "Float";

                // Both trinket kinds have their collidable set to an Intersecting response before
                // being handed to the TrinketManager.
                _staticModel.mCollidable.mResponseType = BELRAVEL.Dynamics.CollisionResponseType.Intersecting;
                context.GetManager<TrinketManager>().AddTrinket(_staticModel, trinketName);
            }
            else if (string.Equals(_functionName, "LastTrinket"))
            {
                _staticModel.mCollidable.mResponseType = BELRAVEL.Dynamics.CollisionResponseType.Intersecting;
                context.GetManager<TrinketManager>().SetLastTrinket(_staticModel);
            }
            else if (string.Equals(_functionName, "Flag"))
            {
                PropManager propManager = context.GetManager<PropManager>();
                // Flag props get only their model and animation, with no collidable.
                Prop flagProp = propManager.AddProp(_staticModel.mStaticModel, _staticModel.mAnimation, null, null, null);

                // patrolA and patrolB are both required for flags.
                float patrolA = float.Parse(_argumentDictionary["patrolA"],
                                            CultureInfo.
                                                InvariantCulture);
                float patrolB = float.Parse(_argumentDictionary["patrolB"],
                                            CultureInfo.
                                                InvariantCulture);

                FlagStateAgent.ControlProp(flagProp, patrolA, patrolB);
            }
            else
            {
                // Any other function name, including a case variant of those above, goes to the
                // base handler.
                base.ProcessStaticModelTag(_staticModel, _functionName, _argumentDictionary);
            }
        }

        protected override void ProcessDynamicModelTag(WorldDynamicModel _dynamicModel, string _functionName,
                                                       System.Collections.Generic.Dictionary<string,
                                                           string> _argumentDictionary)
        {
            GameplayContext context = mGameplayContext;

            if (string.Equals(_functionName, "Ghost"))
            {
                // The ghost collides only with danger and terrain, and its own type is set to
                // PlayerNoColor so other collidables treat it like the player.
                _dynamicModel.mCollidable.mCollidesWithTypes = (ushort) (CollisionTypes.EnemyAttack | CollisionTypes.Environment);
                _dynamicModel.mCollidable.mCollisionType = (ushort) CollisionTypes.PlayerNoColor;

                context.GetManager<PlayerManager>()
                       .AddPlayer(PlayerTypes.Ghost, _dynamicModel.mDynamicModel, _dynamicModel.
                                                                                      mAnimation,
                                  _dynamicModel.mDynamicObject, _dynamicModel.mCollidable,
                                  _dynamicModel.mCollidableAttachment);
            }
            else if (string.Equals(_functionName, "Buzz"))
            {
                NPCManager npcManager = context.GetManager<NPCManager>();
                // Buzz NPCs are registered as NPCType.Other, like SBuzz and MPlatform.
                NPC buzzNpc = npcManager.AddNPC(_dynamicModel.mDynamicModel, _dynamicModel.mAnimation,
                                                _dynamicModel.mDynamicObject, _dynamicModel.mCollidable,
                                                _dynamicModel.mCollidableAttachment, NPCType.Other, false);

                float patrolA = float.Parse(_argumentDictionary["patrolA"],
                                            CultureInfo.InvariantCulture);
                float patrolB = float.Parse(_argumentDictionary["patrolB"],
                                            CultureInfo.InvariantCulture);

                // Patrolling NPCs start with A as their target.
                buzzNpc.mIsPatrolTargetIsA = true;
                buzzNpc.mPatrolTargetA = patrolA;
                buzzNpc.mPatrolTargetB = patrolB;

                BuzzPatrollingStateAgent.ControlNPC(buzzNpc);
            }
            else if (string.Equals(_functionName, "SBuzz"))
            {
                NPCManager npcManager = context.GetManager<NPCManager>();
                NPC buzzNpc = npcManager.AddNPC(_dynamicModel.mDynamicModel, _dynamicModel.mAnimation,
                                                _dynamicModel.mDynamicObject, _dynamicModel.mCollidable,
                                                _dynamicModel.mCollidableAttachment, NPCType.Other, false);

                // SBuzz reads only patrolA, and its B bound is fixed at 0.
                float patrolA = float.Parse(_argumentDictionary["patrolA"],
                                            CultureInfo.InvariantCulture);

                buzzNpc.mIsPatrolTargetIsA = true;
                buzzNpc.mPatrolTargetA = patrolA;
                buzzNpc.mPatrolTargetB = 0;
                // This replaces the true set two lines above, so the flag depends on the sign of
                // patrolA. For example, patrolA = -4 gives true and patrolA = 3 gives false.
                buzzNpc.mIsPatrolTargetIsA = buzzNpc.mPatrolTargetA < 0;

                BuzzIdlingStateAgent.ControlNPC(buzzNpc);
            }
            else if (string.Equals(_functionName, "Herby"))
            {
                // life must fit a ushort. Exactly 2 makes a SuperHerby, and any other value, such
                // as 1 or 3, makes a plain Herby.
                ushort life = ushort.Parse(_argumentDictionary["life"],
                                           CultureInfo.InvariantCulture);
                NPCType type;
                if (life == 2)
                {
                    type = NPCType.SuperHerby;
                }
                else
                {
                    type = NPCType.Herby;
                }

                NPCManager npcManager = context.GetManager<NPCManager>();
                NPC herbyNpc = npcManager.AddNPC(_dynamicModel.mDynamicModel, _dynamicModel.mAnimation,
                                                 _dynamicModel.mDynamicObject, _dynamicModel.mCollidable,
                                                 _dynamicModel.mCollidableAttachment, type, true);

                float patrolA = float.Parse(_argumentDictionary["patrolA"],
                                            CultureInfo.InvariantCulture);
                float patrolB = float.Parse(_argumentDictionary["patrolB"],
                                            CultureInfo.InvariantCulture);

                herbyNpc.mIsPatrolTargetIsA = true;
                herbyNpc.mPatrolTargetA = patrolA;
                herbyNpc.mPatrolTargetB = patrolB;
                herbyNpc.mLifePoints = life;
                // The energy mode is parsed before the materials are set because both material
                // helpers take it.
                herbyNpc.mEnergyMode =
                    (EnergyMode) Enum.Parse(typeof (EnergyMode), _argumentDictionary["mode"]);

                if (type == NPCType.SuperHerby)
                {
                    NPCMaterialHelper.SetSuperHerbyMaterials(herbyNpc.mEnergyMode, herbyNpc.mSceneModel);
                }
                else
                {
                    NPCMaterialHelper.SetHerbyMaterials(herbyNpc.mEnergyMode, herbyNpc.mSceneModel);
                }

                HerbyPatrollingStateAgent.ControlNPC(herbyNpc);
            }
            else if (string.Equals(_functionName, "Troy"))
            {
                NPCManager npcManager = context.GetManager<NPCManager>();
                NPC troyNpc = npcManager.AddNPC(_dynamicModel.mDynamicModel, _dynamicModel.mAnimation,
                                                _dynamicModel.mDynamicObject, _dynamicModel.mCollidable,
                                                _dynamicModel.mCollidableAttachment, NPCType.Troy, true);

                float patrolA = float.Parse(_argumentDictionary["patrolA"],
                                            CultureInfo.InvariantCulture);
                float patrolB = float.Parse(_argumentDictionary["patrolB"],
                                            CultureInfo.InvariantCulture);

                troyNpc.mIsPatrolTargetIsA = true;
                troyNpc.mPatrolTargetA = patrolA;
                troyNpc.mPatrolTargetB = patrolB;
                // Troy's life is parsed and stored, but unlike Herby's it doesn't choose the NPC
                // type.
                troyNpc.mLifePoints = ushort.Parse(_argumentDictionary["life"],
                                                   CultureInfo.InvariantCulture);
                troyNpc.mEnergyMode =
                    (EnergyMode) Enum.Parse(typeof (EnergyMode), _argumentDictionary["mode"]);

                NPCMaterialHelper.SetTroyMaterials(troyNpc.mEnergyMode, troyNpc.mSceneModel);

                TroyPatrollingStateAgent.ControlNPC(troyNpc);
            }
            else if (string.Equals(_functionName, "RPlatform"))
            {
                // The collision type is set before AddProp so the prop is registered as an
                // UnsafeEnvironment collidable.
                _dynamicModel.mCollidable.mCollisionType = (ushort) CollisionTypes.UnsafeEnvironment;

                Prop platformProp = context.GetManager<PropManager>()
                                           .AddProp(_dynamicModel.mDynamicModel, _dynamicModel.mAnimation,
                                                    _dynamicModel.mDynamicObject, _dynamicModel.mCollidable,
                                                    _dynamicModel.mCollidableAttachment);

                // startTime is optional and defaults to 0, while upTime, downTime and shakeTime
                // are required.
                float startTime;
                if (_argumentDictionary.ContainsKey("startTime"))
                {
                    startTime = float.Parse(_argumentDictionary["startTime"],
                                            CultureInfo.InvariantCulture);
                }
                else
                {
                    startTime = 0;
                }

                float upTime = float.Parse(_argumentDictionary["upTime"],
                                           CultureInfo.InvariantCulture);
                float downTime = float.Parse(_argumentDictionary["downTime"],
                                             CultureInfo.InvariantCulture);
                float shakeTime = float.Parse(_argumentDictionary["shakeTime"],
                                              CultureInfo.InvariantCulture);

                // startTime is parsed first but passed last, after the three timings.
                RevolvingPlatformStateAgent.ControlProp(platformProp, upTime, downTime, shakeTime, startTime);
            }
            else if (string.Equals(_functionName, "MPlatform"))
            {
                // Unlike RPlatform, which becomes a prop, a moving platform is registered as an
                // NPC.
                NPC npc = context.GetManager<NPCManager>().AddNPC(_dynamicModel.mDynamicModel,
                                                                  _dynamicModel.
                                                                      mAnimation, _dynamicModel.mDynamicObject,
                                                                  _dynamicModel.mCollidable,
                                                                  _dynamicModel.mCollidableAttachment, NPCType.Other,
                                                                  false);

                // flip is optional and defaults to false. It must be "True" or "False" when
                // present.
                bool flip;
                if (_argumentDictionary.ContainsKey("flip"))
                {
                    flip = Boolean.Parse(_argumentDictionary["flip"]);
                }
                else
                {
                    flip = false;
                }


                // axisIsX, moveSpeed and travelTime are required and parsed inline. Arguments
                // evaluate left to right, so a missing axisIsX throws before moveSpeed is read.
                MovingPlatformStateAgent.ControlNPC(npc,
                                                    Boolean.Parse(_argumentDictionary["axisIsX"]),
                                                    float.Parse(_argumentDictionary["moveSpeed"],
                                                                CultureInfo.InvariantCulture),
                                                    flip,
                                                    float.Parse(_argumentDictionary["travelTime"],
                                                                CultureInfo.InvariantCulture));
            }
            else
            {
                // Dynamic tags not handled above go to the base processor.
                base.ProcessDynamicModelTag(_dynamicModel, _functionName, _argumentDictionary);
            }
        }
    }
}

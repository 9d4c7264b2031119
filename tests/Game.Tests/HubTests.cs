/*
 * Drives the whole game through GameRunner from the press-start prompt into the hub. Each test
 * first reruns itself in a process of its own through RanInOwnProcess and deletes the saves under
 * SaveRoot. The tests check a fresh start and the quit menu, how a save's bits light HUD items and
 * terminals before a warp into a level, and when the save is written on return to the hub. The
 * helpers read private fields by reflection and find states in the outermost-first list from
 * GameRunner.States.
 */
using System;
using System.IO;
using System.Reflection;
using BELRAVEL.Framework.Graphics;
using BELRAVEL.Framework.Worlds;
using Game.Gameplay.Players;
using Game.Gameplay.Props;
using Game.Level;
using Game.LevelSelect;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The hub on pad 0: press start and loading, walking to a terminal and its level menu,
    /// saving, and the quit menu.
    /// </summary>
    [Collection("Game")]
    public class HubTests
    {
        /// <summary>
        /// Looks up an instance field of any visibility on the runtime type; a wrong name yields a
        /// null FieldInfo, and GetValue then throws NullReferenceException.
        /// </summary>
        private static object Field(object _owner, string _name)
        {
            return _owner.GetType().GetField(_name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(_owner);
        }

        /// <summary>
        /// First state of type T in the nested state list, outermost first, or null if none is
        /// current.
        /// </summary>
        private static T State<T>(GameRunner _runner) where T : class
        {
            return (T)_runner.States().Find(_state => _state is T);
        }

        /// <summary>
        /// GameRunner points XDG_DATA_HOME at SaveRoot, so removing the folder leaves the game with
        /// no save at all.
        /// </summary>
        private static void DeleteSaves()
        {
            if (Directory.Exists(GameRunner.SaveRoot))
                Directory.Delete(GameRunner.SaveRoot, true);
        }

        /// <summary>Writes a save through the storage stand-in in PersistentData's own format.</summary>
        private static void WriteSave(uint _bits)
        {
            var data = new PersistentData();
            // Beginning and ending the selector at once gets a storage device for player one
            // without waiting on a callback.
            data.mStorageDevice = StorageDevice.EndShowSelector(StorageDevice.BeginShowSelector(PlayerIndex.One, null, null));
            data.mIotaCollected = _bits;
            data.Save();
        }

        private static string SaveFile()
        {
            // The save sits somewhere below SaveRoot, so the whole tree is searched; null means no
            // save was written.
            string[] files = Directory.GetFiles(GameRunner.SaveRoot, "SaveFile.dat", SearchOption.AllDirectories);
            return files.Length == 0 ? null : files[0];
        }

        /// <summary>Waits for the prompt to fade in, picks pad 0 with A and waits for play.</summary>
        private static LevelSelectState PressStart(GameRunner _runner)
        {
            // 120 seconds leave room for the game's first load before the prompt appears.
            _runner.WaitForState<LevelSelectPressStartState>(120);
            var pressStart = State<LevelSelectPressStartState>(_runner);
            var prompt = (Vector4[])Field(pressStart, "mPressStartModelMaterialInputs");
            // A is pressed only once W of the prompt's first material input rises above zero.
            _runner.RunUntil(() => prompt[0].W > 0f);
            _runner.Press(GameRunner.A);
            _runner.WaitForState<LevelSelectRunningState>();
            return State<LevelSelectState>(_runner);
        }

        private static Player Human(LevelSelectState _hub)
        {
            return _hub.mGameplayContext.GetManager<PlayerManager>().GetPlayer(PlayerTypes.Human);
        }

        [Fact]
        public void PressStartWithoutASaveStartsFreshAndTheQuitMenuEndsTheGame()
        {
            // True in the test process once the child process has passed; in the child it is false
            // and the body runs.
            if (GameRunner.RanInOwnProcess())
                return;
            DeleteSaves();
            // Console output is captured to find the trial-mode message, and the finally block
            // restores the old writer.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                using (var runner = new GameRunner())
                {
                    LevelSelectState hub = PressStart(runner);
                    PersistentData data = runner.mMainState.mPersistentData;
                    Player player = Human(hub);
                    // A fresh start has nothing collected, yet a storage device is picked, pad 0
                    // drives input and the camera follows the player.
                    Assert.Equal(0u, data.mIotaCollected);
                    Assert.NotNull(data.mStorageDevice);
                    Assert.Equal(0, hub.mGameplayContext.Input.mControllerIndex);
                    Assert.Same(player.mDynamicObject, hub.mGameplayContext.mFollowXCamera.mFollowTarget);
                    Assert.Contains("Game saves are disabled in trial mode.", output.ToString());
                    Assert.Null(SaveFile());

                    // The player lands on the floor, jumps and comes back down onto it.
                    runner.RunUntil(() => player.mStateAgent is IdlingStateAgent);
                    // Floor height is read only once the player idles, so the landing check
                    // compares against a settled value.
                    float floorY = player.mDynamicObject.mInternalTransform.mTranslation.Y;
                    runner.Button(GameRunner.A, true);
                    runner.RunUntil(() => player.mDynamicObject.mInternalTransform.mTranslation.Y > floorY + 1f);
                    runner.Button(GameRunner.A, false);
                    runner.RunUntil(() => !(player.mStateAgent is JumpingStateAgent || player.mStateAgent is FallingStateAgent));
                    // The last argument is a precision of one decimal place.
                    Assert.Equal(floorY, player.mDynamicObject.mInternalTransform.mTranslation.Y, 1);

                    // Start opens the quit menu; its second item ends the game.
                    runner.Press(GameRunner.Start);
                    runner.WaitForState<LevelSelectQuitState>();
                    var menu = (GameMenu)Field(State<LevelSelectQuitState>(runner), "mGameMenu");
                    // Full positive Y moves the cursor down until Selection reaches 1; the stick
                    // is then centred so it moves no further.
                    runner.Axis(GameRunner.LeftY, 32767);
                    runner.RunUntil(() => menu.Selection == 1);
                    runner.Axis(GameRunner.LeftY, 0);
                    // A is pressed only after the cursor settles.
                    runner.RunUntil(() => !(bool)Field(menu, "mCursorInTransition"));
                    runner.Button(GameRunner.A, true);
                    runner.WaitForState<MainExitState>();
                    // WaitForExit turns true only when the game loop ends within 30 seconds.
                    Assert.True(runner.WaitForExit());
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ASavesBitsLightTheHubAndATerminalsMenuWarpsIntoTheChosenLevel()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            DeleteSaves();
            using (var runner = new GameRunner())
            {
                // Levels 0 (Collect1) and 2 (Race1) of group 1 are done: 2 collected.
                WriteSave(0b101);
                LevelSelectState hub = PressStart(runner);
                LevelSelectGameplayContext context = hub.mGameplayContext;
                // Bits 0 and 2 set (0b101) must come back as loaded.
                Assert.Equal(0b101u, runner.mMainState.mPersistentData.mIotaCollected);
                World hud = context.GetWorld("HUD");
                // Trinket_0 floats and Trinket_1 does not, from the same save bits.
                Assert.True(hud.mWorldStaticModels["Trinket_0"].mAnimation.IsClipPlaying("SmallFloat"));
                Assert.False(hud.mWorldStaticModels["Trinket_1"].mAnimation.IsClipPlaying("SmallFloat"));
                // Terminal 5 must be open and terminal 6 closed with this save.
                Assert.True(context.IsTerminalAvailable(5));
                Assert.False(context.IsTerminalAvailable(6));

                // Walk left to terminal 1 until it lights, then Y opens group 1's menu.
                var props = (Prop[])Field(Field(context.GetManager<PropManager>(), "mProps"), "mObjects");
                // Slots of the prop array can be null, hence the check before reading the
                // terminal's level index.
                Prop terminal = Array.Find(props, _prop => _prop != null && _prop.mState.mTerminal.mLevelIndex == 1);
                runner.Axis(GameRunner.LeftX, -32767);
                // The stick stays held left until the terminal reports itself active.
                runner.RunUntil(() => terminal.mState.mTerminal.mIsTerminalActive);
                runner.Button(GameRunner.Y, true);
                runner.WaitForState<LevelSelectMenuState>();
                runner.Button(GameRunner.Y, false);
                runner.Axis(GameRunner.LeftX, 0);
                // Collect and Race ticks show and Defeat's is hidden, matching bits 0 and 2 set
                // and bit 1 clear.
                Assert.Equal(RenderOptions.Full, hud.mWorldDynamicModels["Tick_Collect"].mDynamicModel.mRenderOptions);
                Assert.Equal(RenderOptions.Disabled, hud.mWorldDynamicModels["Tick_Defeat"].mDynamicModel.mRenderOptions);
                Assert.Equal(RenderOptions.Full, hud.mWorldDynamicModels["Tick_Race"].mDynamicModel.mRenderOptions);

                // Right moves to the second level (Defeat1); A warps into it.
                var menu = State<LevelSelectMenuState>(runner);
                runner.Axis(GameRunner.LeftX, 32767);
                // The boxed field is cast to ushort, the exact type, because unboxing to any other
                // type throws.
                runner.RunUntil(() => (ushort)Field(menu, "mSelection") == 1);
                runner.Axis(GameRunner.LeftX, 0);
                runner.RunUntil(() => !(bool)Field(menu, "mCursorInTransition"));
                runner.Press(GameRunner.A);
                runner.WaitForState<LevelSelectWarpState>();
                runner.WaitForState<LevelState>();
                Assert.Equal("Defeat1", State<LevelState>(runner).mLevelInfo.mName);
            }
        }

        [Fact]
        public void ProgressIsSavedOnReturnToTheHubOnlyOutsideTrialMode()
        {
            if (GameRunner.RanInOwnProcess())
                return;
            DeleteSaves();
            // Saves are written only outside trial mode; the finally block sets trial mode back.
            Guide.IsTrialMode = false;
            try
            {
                using (var runner = new GameRunner())
                {
                    // An invalid save (unknown version) is reset to nothing collected.
                    WriteSave(0b1);
                    string file = SaveFile();
                    byte[] invalid = File.ReadAllBytes(file);
                    // Byte 4, right after the four-byte tag, is set to 1, which the comment above
                    // calls an unknown version.
                    invalid[4] = 1;
                    File.WriteAllBytes(file, invalid);
                    PressStart(runner);
                    PersistentData data = runner.mMainState.mPersistentData;
                    Assert.Equal(0u, data.mIotaCollected);

                    // Back from a level of group 1 with a new bit, as LevelState returns: the save
                    // is written, and reads back.
                    ReturnToHub(runner, 0b11u);
                    // A written save clears the pending flag.
                    Assert.Equal(0, data.mSavedRequired);
                    // The tag, then the byte 2 at index 4, then 0b11 = 3 in the four bytes that
                    // follow.
                    Assert.Equal(new byte[] { (byte)'I', (byte)'0', (byte)'T', (byte)'A', 2, 3, 0, 0, 0 }, File.ReadAllBytes(file));
                    var readBack = new PersistentData();
                    readBack.mStorageDevice = data.mStorageDevice;
                    readBack.Load();
                    Assert.Equal(0b11u, readBack.mIotaCollected);

                    // In trial mode nothing is written and the save stays pending.
                    Guide.IsTrialMode = true;
                    ReturnToHub(runner, 0b111u);
                    // In trial mode the flag stays 1, and byte 5 still holds 3 rather than 7.
                    Assert.Equal(1, data.mSavedRequired);
                    Assert.Equal(3, File.ReadAllBytes(file)[5]);
                }
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        /// <summary>
        /// Marks _bits collected with a save pending and starts a new hub on pad 0 from group 1,
        /// as LevelState does when a level ends; waits until the new hub plays.
        /// </summary>
        private static void ReturnToHub(GameRunner _runner, uint _bits)
        {
            MainState main = _runner.mMainState;
            LevelSelectState hub = null;
            // The swap runs as a step, on the game thread after Update, so it never overlaps
            // MainState's update.
            _runner.RunUntil(() =>
            {
                main.mPersistentData.mIotaCollected = _bits;
                main.mPersistentData.mSavedRequired = 1;
                // A new hub for pad 0 and group 1, as the summary above says.
                hub = new LevelSelectState(main, 0, 1);
                ((ChildGameState<MainState>)Field(main, "mChildState")).mCurrentState = hub;
                return true;
            });
            // Waits until this exact hub instance is outermost and has reached its running state;
            // a new hub loads, so 120 seconds are allowed.
            _runner.RunUntil(() => _runner.States()[0] == hub && _runner.HasState(typeof(LevelSelectRunningState)), 120);
        }
    }
}

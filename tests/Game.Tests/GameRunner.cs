using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BELRAVEL.Framework;
using Game;
using Microsoft.Xna.Framework;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// Runs the game as Program does (BELRAVELGame with MainState.CreateInstance) on its own thread;
    /// a test waits frame by frame for the state it expects and can drive a virtual SDL pad.
    /// Each game test runs in a process of its own, as the game does: SDL, OpenGL and OpenAL start
    /// once a process.
    /// </summary>
    public sealed class GameRunner : IDisposable
    {
        private const string Sdl = "libSDL2-2.0.so.0";
        [DllImport(Sdl)] private static extern int SDL_JoystickAttachVirtual(int _type, int _axes, int _buttons, int _hats);
        [DllImport(Sdl)] private static extern int SDL_JoystickDetachVirtual(int _index);
        [DllImport(Sdl)] private static extern IntPtr SDL_JoystickOpen(int _index);
        [DllImport(Sdl)] private static extern int SDL_JoystickSetVirtualButton(IntPtr _joystick, int _button, byte _value);
        [DllImport(Sdl)] private static extern int SDL_JoystickSetVirtualAxis(IntPtr _joystick, int _axis, short _value);
        [DllImport("libc")] private static extern void _exit(int _status);

        // SDL_GameControllerButton numbers.
        public const int A = 0, B = 1, X = 2, Y = 3, Back = 4, Start = 6, LeftShoulder = 9, RightShoulder = 10;
        public const int LeftX = 0, LeftY = 1;

        private readonly ConcurrentQueue<(Func<bool> mStep, TaskCompletionSource mDone)> mSteps = new();
        private static bool sInOwnProcess;
        private readonly TaskCompletionSource mEnded = new();
        private RunnerGame mGame;
        private IntPtr mPad;
        private int mPadIndex = -1;
        internal MainState mMainState;

        /// <summary>Saves go to a fresh folder of this run.</summary>
        public static readonly string SaveRoot = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);

        public GameRunner(params string[] _arguments)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", SaveRoot);
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            var started = new TaskCompletionSource();
            var thread = new Thread(() =>
            {
                try
                {
                    using (mGame = new RunnerGame(this, _arguments))
                    {
                        mSteps.Enqueue((() => true, started));
                        mGame.Run();
                    }
                    mEnded.TrySetResult();
                }
                catch (Exception exception)
                {
                    started.TrySetException(exception);
                    mEnded.TrySetException(exception);
                }
            });
            thread.IsBackground = true;
            thread.Start();
            started.Task.Wait(TimeSpan.FromSeconds(120));
            Assert.True(started.Task.IsCompletedSuccessfully, "the game did not start");
        }

        /// <summary>Runs _step on the game thread after each Update until it returns true.</summary>
        public void RunUntil(Func<bool> _step, int _seconds = 60)
        {
            var done = new TaskCompletionSource();
            bool timedOut = false;
            mSteps.Enqueue((() => timedOut || _step(), done));
            timedOut = Task.WaitAny(done.Task, mEnded.Task, Task.Delay(TimeSpan.FromSeconds(_seconds))) == 2;
            if (mEnded.Task.IsFaulted)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(mEnded.Task.Exception.InnerException);
            Assert.True(!timedOut && done.Task.IsCompleted, "timed out; states: " + string.Join(" > ", StateNames()));
            done.Task.Wait();
        }

        /// <summary>Waits until a state of type T is current at some depth of the state tree.</summary>
        public void WaitForState<T>(int _seconds = 60)
        {
            RunUntil(() => HasState(typeof(T)), _seconds);
        }

        public bool HasState(Type _type)
        {
            foreach (object state in States())
                if (_type.IsInstanceOfType(state))
                    return true;
            return false;
        }

        /// <summary>The current state of each nested child state, outermost first.</summary>
        public List<object> States()
        {
            var states = new List<object>();
            object owner = mMainState;
            while (owner != null)
            {
                object child = null;
                foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.FieldType.IsGenericType && field.FieldType.Name.StartsWith("ChildGameState"))
                    {
                        object childState = field.GetValue(owner);
                        child = childState == null ? null : childState.GetType().GetField("mCurrentState").GetValue(childState);
                        break;
                    }
                }
                if (child != null)
                    states.Add(child);
                owner = child;
            }
            return states;
        }

        public IEnumerable<string> StateNames()
        {
            foreach (object state in States())
                yield return state.GetType().Name;
        }

        /// <summary>Presses a pad button for a few frames, then releases it.</summary>
        public void Press(int _button)
        {
            Button(_button, true);
            Frames(6);
            Button(_button, false);
            Frames(6);
        }

        public void Button(int _button, bool _down)
        {
            RunUntil(() => { SDL_JoystickSetVirtualButton(Pad(), _button, (byte)(_down ? 1 : 0)); return true; });
        }

        public void Axis(int _axis, short _value)
        {
            RunUntil(() => { SDL_JoystickSetVirtualAxis(Pad(), _axis, _value); return true; });
        }

        /// <summary>Pad 0 leaves, as when its cable is pulled.</summary>
        public void Unplug()
        {
            RunUntil(() => { SDL_JoystickDetachVirtual(mPadIndex); return true; });
        }

        public void Frames(int _count)
        {
            int frames = 0;
            RunUntil(() => ++frames >= _count);
        }

        /// <summary>Pad 0, a virtual SDL game controller attached on first use.</summary>
        private IntPtr Pad()
        {
            if (mPad == IntPtr.Zero)
            {
                mPadIndex = SDL_JoystickAttachVirtual(1, 6, 21, 0);
                mPad = SDL_JoystickOpen(mPadIndex);
            }
            return mPad;
        }

        /// <summary>Waits for the game to end by itself.</summary>
        public bool WaitForExit(int _seconds = 30)
        {
            return mEnded.Task.Wait(TimeSpan.FromSeconds(_seconds));
        }

        /// <summary>A game still running ends with its process, after the test.</summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// In the test process: runs the calling test in a process of its own (dotnet Game.Tests.dll
        /// Class Method), fails with its output unless it passes, and returns true. In that process: false.
        /// </summary>
        public static bool RanInOwnProcess([CallerMemberName] string _test = null)
        {
            if (sInOwnProcess)
                return false;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(typeof(GameRunner).Assembly.Location);
            start.ArgumentList.Add(new StackFrame(1).GetMethod().DeclaringType.FullName);
            start.ArgumentList.Add(_test);
            using (Process process = Process.Start(start))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> errors = process.StandardError.ReadToEndAsync();
                bool ended = process.WaitForExit(TimeSpan.FromMinutes(6));
                if (!ended)
                    process.Kill(true);
                process.WaitForExit();
                Assert.True(ended && process.ExitCode == 0, (ended ? "exit code " + process.ExitCode + ": " : "timed out: ") + output.Result + errors.Result);
            }
            return true;
        }

        /// <summary>The entry of a test's own process.</summary>
        public static int Main(string[] _arguments)
        {
            sInOwnProcess = true;
            int result = 0;
            try
            {
                object test = Activator.CreateInstance(typeof(GameRunner).Assembly.GetType(_arguments[0]));
                test.GetType().GetMethod(_arguments[1]).Invoke(test, null);
            }
            catch (TargetInvocationException exception)
            {
                Console.WriteLine(exception.InnerException);
                result = 1;
            }
            // The process ends at once: the game may still be in a frame, and native shutdown then
            // could crash or hang.
            Console.Out.Flush();
            _exit(result);
            return result;
        }

        private sealed class RunnerGame : BELRAVELGame
        {
            private readonly GameRunner mRunner;
            /// <summary>Runs MainState's update; a step waits for it, so the two never overlap.</summary>
            private readonly BELRAVEL.ThreadWorker mUpdateWorker;

            public RunnerGame(GameRunner _runner, string[] _arguments)
                : base((_game, _device, _coworker, _args) => _runner.mMainState = MainState.CreateInstance(_game, _device, _coworker, _args),
                    new BELRAVELSettings { mBackBufferWidth = 320, mBackBufferHeight = 180, mWorkBufferWidth = 306, mWorkBufferHeight = 172, mLightMapSize = 256 }, string.Empty, _arguments)
            {
                mRunner = _runner;
                mUpdateWorker = (BELRAVEL.ThreadWorker)typeof(BELRAVELGame).GetField("mGameUpdateThreadWorker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
            }

            protected override void Update(GameTime _gameTime)
            {
                base.Update(_gameTime);
                if (mRunner.mSteps.TryPeek(out var step))
                {
                    mUpdateWorker.Synchronize();
                    try
                    {
                        if (!step.mStep())
                            return;
                        step.mDone.SetResult();
                    }
                    catch (Exception exception)
                    {
                        step.mDone.SetException(exception);
                    }
                    mRunner.mSteps.TryDequeue(out _);
                }
            }
        }
    }

    /// <summary>Game tests share one display and one SDL: they run one at a time.</summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection
    {
    }
}

// Stand-in for Microsoft.Xna.Framework.GamerServices (XNA 4.0), which MonoGame does not ship.
// No sign-in service or marketplace is reached: every connected pad has a local, non-guest
// profile, the guide is never shown, message boxes go to the console, and the marketplace
// licence answers trial (unpaid) unless a test's own call sets it otherwise.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game _game) : base(_game)
        {
        }
    }

    public class SignedInGamer
    {
        public PlayerIndex PlayerIndex { get; internal set; }
        public bool IsGuest { get { return false; } }
    }

    public static class Gamer
    {
        /// <summary>A local profile for each pad that is connected now.</summary>
        public static IEnumerable<SignedInGamer> SignedInGamers
        {
            get
            {
                var gamers = new List<SignedInGamer>();
                for (var index = PlayerIndex.One; index <= PlayerIndex.Four; index++)
                {
                    if (GamePad.GetState(index).IsConnected)
                        gamers.Add(new SignedInGamer { PlayerIndex = index });
                }
                return gamers;
            }
        }
    }

    public enum MessageBoxIcon
    {
        None,
    }

    public class GamerPrivilegeException : Exception
    {
    }

    public static class Guide
    {
        /// <summary>The marketplace licence: unpaid (trial) unless a test sets it.</summary>
        public static bool IsTrialMode { get; set; } = true;

        public static bool IsVisible { get { return false; } }

        public static void ShowSignIn(int _paneCount, bool _onlineOnly)
        {
        }

        public static IAsyncResult BeginShowMessageBox(string _title, string _text, IEnumerable<string> _buttons, int _focusButton, MessageBoxIcon _icon, AsyncCallback _callback, object _state)
        {
            Console.WriteLine(_title + ": " + _text);
            return CompletedResult.Complete(null, _callback, _state);
        }
    }

    /// <summary>An asynchronous call that has already completed.</summary>
    internal sealed class CompletedResult : IAsyncResult
    {
        internal object mValue;
        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }

        internal static IAsyncResult Complete(object _value, AsyncCallback _callback, object _state)
        {
            var result = new CompletedResult { mValue = _value, AsyncState = _state };
            if (_callback != null)
                _callback(result);
            return result;
        }
    }
}

/*
 * Carries the previous and new NTRIP connection states for a state-change notification, both fixed
 * when the event args are constructed.
 */
namespace GARRINIX.Ntrip
{
    using System;

    public class NtripConnectionStateChangedEventArgs : EventArgs
    {
        public NtripConnectionStateChangedEventArgs(NtripConnectionState newState, NtripConnectionState oldState)
        {
            this.NewState = newState;
            this.OldState = oldState;
        }

        public NtripConnectionState NewState { get; }

        public NtripConnectionState OldState { get; }
    }
}

/*
 * Keeps the current session and account as one replaceable snapshot and raises Changed after each
 * replacement or clear.
 */
using System;

namespace IxleTor.Runtime.Application
{
    public sealed class ApplicationState
    {
        /// <summary>
        /// Null before the first Apply and after Clear, which makes IsReady false and Session and
        /// Account null.
        /// </summary>
        private ApplicationStateSnapshot snapshot;

        public event Action<ApplicationStateSnapshot> Changed;

        public ApplicationStateSnapshot Snapshot => snapshot;

        public AuthSession Session => snapshot?.Session;

        public AccountBootstrapResult Account => snapshot?.Account;

        public bool IsReady => snapshot != null;

        internal ApplicationStateSnapshot Apply(StartupHandshakeResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            return Apply(result.Session, result.Account);
        }

        internal ApplicationStateSnapshot Apply(AuthSession session, AccountBootstrapResult account)
        {
            var nextSnapshot = new ApplicationStateSnapshot(session, account);
            // Stored before Changed fires, so handlers reading Snapshot see the new value.
            snapshot = nextSnapshot;
            Changed?.Invoke(nextSnapshot);
            return nextSnapshot;
        }

        public void Clear()
        {
            snapshot = null;
            // Handlers get null here and must allow for it.
            Changed?.Invoke(null);
        }
    }
}

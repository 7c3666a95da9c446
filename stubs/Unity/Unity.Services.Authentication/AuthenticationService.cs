// Stand-in for Unity Authentication: anonymous sign-in giving a local player id.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Authentication
{
    /// <summary>
    /// No sign-in server is rebuilt: signing in anonymously makes a fresh id for this process.
    /// </summary>
    public sealed class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public bool IsSignedIn { get; private set; }

        public string PlayerId { get; private set; }

        public Task SignInAnonymouslyAsync()
        {
            PlayerId = Guid.NewGuid().ToString("N");
            IsSignedIn = true;
            return Task.CompletedTask;
        }
    }
}

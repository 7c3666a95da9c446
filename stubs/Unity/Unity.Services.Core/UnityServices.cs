// Stand-in for Unity Services Core: the services' initialization, which has no server to reach here.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    /// <summary>
    /// Initializes at once, since the stand-in services are all local.
    /// </summary>
    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync()
        {
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}

// Stand-in for Unity Services Core: how far the services are initialized.
namespace Unity.Services.Core
{
    /// <summary>
    /// The initialization states of Unity Services.
    /// </summary>
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initialized
    }
}

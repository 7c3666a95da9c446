// Stand-in for the Unity engine: the HideFlags enum (editor bookkeeping, held only).
using System;

namespace UnityEngine
{
    /// <summary>How the editor shows and saves an object; nothing here reads it.</summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSaveInEditor = 4,
        DontSave = 52,
        HideAndDontSave = 61
    }
}

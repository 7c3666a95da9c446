/*
 * Applies a destructive action stored on the device once its time has come. A deletion wipes all
 * PlayerPrefs. Any other action type saves the stored replacement session and then clears the
 * stored action state. Each path that changes something returns true.
 */
using System;
using UnityEngine;

public static class AccountDestructiveActionLocalCompletion
{
    public static bool ApplyDueLocalAction(
        IAuthSessionRepository sessionRepository,
        PlayerPrefsAccountDestructiveActionStateRepository actionStateRepository,
        DateTimeOffset utcNow)
    {
        if (sessionRepository == null)
        {
            throw new ArgumentNullException(nameof(sessionRepository));
        }

        if (actionStateRepository == null)
        {
            throw new ArgumentNullException(nameof(actionStateRepository));
        }

        // Returns false and changes nothing when no state is stored or it is not yet due.
        if (!actionStateRepository.TryLoad(out var state) || !state.IsDue(utcNow))
        {
            return false;
        }

        if (state.ActionType == AccountDestructiveActionType.DeleteAccount)
        {
            // Returns without calling Clear on the action state repository; PlayerPrefs.DeleteAll
            // removes every key for the application, not only this game's.
            ClearAllIxleTorPrefs();
            return true;
        }

        if (state.ReplacementSession == null)
        {
            // A non-deletion action with no replacement session is left stored and reported as not
            // applied.
            return false;
        }

        // The session is saved before the action state is cleared, so if Save throws, the action
        // stays stored and a later call can try again.
        sessionRepository.Save(state.ReplacementSession);
        actionStateRepository.Clear();
        return true;
    }

    public static void CompleteImmediateDeletion()
    {
        ClearAllIxleTorPrefs();
    }

    private static void ClearAllIxleTorPrefs()
    {
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
    }
}

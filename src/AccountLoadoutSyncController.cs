/*
 * Keeps the player's locally stored loadout and the account's loadout in step whenever the
 * application state provider reports an account. On enable it subscribes to the provider's Changed
 * event, and it reconciles at once if an account is already loaded. Each reconcile compares
 * timestamps: it either overwrites the local copy with the account's, or pushes the newer local
 * copy to the server through a content client created on first use. Pushes are not awaited and are
 * cancelled when the component is destroyed.
 */
using System;
using System.Threading;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class AccountLoadoutSyncController : MonoBehaviour
{
    [SerializeField] private AppEnvironmentProvider environmentProvider;
    [SerializeField] private ApplicationStateProvider applicationStateProvider;

    /// <summary>
    /// Shared by every push started during the component's lifetime. It is cancelled and disposed
    /// only in OnDestroy, so disabling the component does not stop a push already in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation = new();
    /// <summary>
    /// Created on the first push and reused for all later ones.
    /// </summary>
    private IAccountContentClient contentClient;

    private void OnEnable()
    {
        if (applicationStateProvider)
        {
            applicationStateProvider.Changed += HandleApplicationStateChanged;
        }

        if (applicationStateProvider && applicationStateProvider.Account != null)
        {
            Reconcile(applicationStateProvider.Account.Loadout);
        }
    }

    private void OnDisable()
    {
        if (applicationStateProvider)
        {
            applicationStateProvider.Changed -= HandleApplicationStateChanged;
        }
    }

    private void OnDestroy()
    {
        lifetimeCancellation.Cancel();
        lifetimeCancellation.Dispose();
    }

    private void HandleApplicationStateChanged(ApplicationStateSnapshot snapshot)
    {
        if (snapshot?.Account == null)
        {
            return;
        }

        Reconcile(snapshot.Account.Loadout);
    }

    private void Reconcile(AccountLoadout accountLoadout)
    {
        if (accountLoadout == null)
        {
            return;
        }

        AccountLoadout localLoadout = PlayerLoadoutPrefs.Load();
        // Only a strictly newer local timestamp wins. On a tie the account copy is saved locally,
        // so equal loadouts are simply rewritten.
        if (localLoadout.UpdatedAtUtc > accountLoadout.UpdatedAtUtc)
        {
            // The returned Awaitable is discarded, so every failure has to be caught inside
            // PushLocalLoadoutAsync.
            _ = PushLocalLoadoutAsync(localLoadout, lifetimeCancellation.Token);
            return;
        }

        PlayerLoadoutPrefs.Save(accountLoadout);
    }

    private async Awaitable PushLocalLoadoutAsync(AccountLoadout localLoadout, CancellationToken cancellationToken)
    {
        // Without a session holding a non-blank access token, the push is skipped and nothing is
        // saved. The newer local copy stays as it is, so a later reconcile will try the push
        // again.
        if (!HasActiveSession())
        {
            return;
        }

        try
        {
            AccountLoadout savedLoadout = await GetOrCreateContentClient().UpdateLoadoutAsync(
                applicationStateProvider.Session,
                localLoadout,
                cancellationToken);
            // The server's returned loadout is stored, not the local copy, so any timestamp or
            // values the server sets become the local baseline.
            PlayerLoadoutPrefs.Save(savedLoadout);
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
            // The controller was destroyed before the update completed.
        }
        catch (Exception exception)
        {
            // Any other failure is only logged and the local loadout stays unchanged. This
            // includes the InvalidOperationException thrown inside the try when the environment
            // provider is missing, and any cancellation not caused by destruction.
            Debug.LogWarning(exception.Message, this);
        }
    }

    private bool HasActiveSession()
    {
        return applicationStateProvider
            && applicationStateProvider.Session != null
            && !string.IsNullOrWhiteSpace(applicationStateProvider.Session.AccessToken);
    }

    private IAccountContentClient GetOrCreateContentClient()
    {
        if (contentClient != null)
        {
            return contentClient;
        }

        if (!environmentProvider)
        {
            throw new InvalidOperationException("App environment provider has not been assigned.");
        }

        contentClient = new AccountContentClient(
            environmentProvider.Config.ApiBaseUrl,
            new UnityWebRequestJsonHttpClient(),
            AccountWire.DefaultTimeoutSeconds);
        return contentClient;
    }
}

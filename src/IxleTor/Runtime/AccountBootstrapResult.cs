/*
 * Holds the account state from a bootstrap call: whether the account was just created, the player,
 * wallets, entitlements, rank state and loadout. Arrays are exposed only through read-only
 * wrappers. WithInventory builds a new result that takes wallets, entitlements and loadout from an
 * inventory result, keeps player and rank state, and clears Created.
 */
using System;
using System.Collections.Generic;

namespace IxleTor.Runtime
{
    public sealed class AccountBootstrapResult
    {
        public bool Created { get; }
        public AccountPlayer Player { get; }
        public IReadOnlyList<AccountWalletBalance> Wallets { get; }
        public IReadOnlyList<AccountEntitlement> Entitlements { get; }
        public AccountRankState RankState { get; }
        public AccountLoadout Loadout { get; }

        internal AccountBootstrapResult(
            bool created,
            AccountPlayer player,
            AccountWalletBalance[] wallets,
            AccountEntitlement[] entitlements,
            AccountRankState rankState,
            AccountLoadout loadout
        )
        {
            Created = created;
            Player = player;
            // Array.AsReadOnly wraps the array without copying, so these views follow any later
            // change to the passed arrays, and a null array throws.
            Wallets = Array.AsReadOnly(wallets);
            Entitlements = Array.AsReadOnly(entitlements);
            RankState = rankState;
            Loadout = loadout;
        }

        internal AccountBootstrapResult WithInventory(AccountInventoryResult inventory)
        {
            if (inventory == null)
            {
                throw new ArgumentNullException(nameof(inventory));
            }

            // The inventory lists are copied into fresh arrays so the new result shares no storage
            // with the inventory object.
            AccountWalletBalance[] wallets = new AccountWalletBalance[inventory.Wallets.Count];
            AccountEntitlement[] entitlements = new AccountEntitlement[inventory.Entitlements.Count];
            for (int walletIndex = 0; walletIndex < wallets.Length; walletIndex++)
            {
                wallets[walletIndex] = inventory.Wallets[walletIndex];
            }

            for (int entitlementIndex = 0; entitlementIndex < entitlements.Length; entitlementIndex++)
            {
                entitlements[entitlementIndex] = inventory.Entitlements[entitlementIndex];
            }

            // Created is always false on a result rebuilt from inventory.
            return new AccountBootstrapResult(false, Player, wallets, entitlements, RankState, inventory.Loadout);
        }
    }
}

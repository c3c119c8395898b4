// Stand-in for ItemVault, another Risk of Rain 2 mod that keeps items in a vault for each player. BulkBrew finds it by
// reflection when it is installed; the start loads it only when asked.
using System;
using System.Collections.Generic;
using RoR2;

namespace ItemVault
{
    public static class ItemVaultPlugin
    {
        public static readonly Dictionary<NetworkUser, Dictionary<PickupIndex, int>> vaults =
            new Dictionary<NetworkUser, Dictionary<PickupIndex, int>>();

        public static bool GiveToVault(NetworkUser user, PickupIndex pickup, int count)
        {
            if (!vaults.TryGetValue(user, out var vault))
            {
                vaults[user] = vault = new Dictionary<PickupIndex, int>();
            }
            vault.TryGetValue(pickup, out var stored);
            vault[pickup] = stored + count;
            var name = Language.GetString(PickupCatalog.GetPickupDef(pickup)?.nameToken);
            Console.WriteLine($"ItemVault: +{count} {name} into the vault ({stored + count} there)");
            return true;
        }
    }
}

using System;
using RoR2;
using UnityEngine;

namespace BulkBrew
{
    public partial class BulkBrewPlugin
    {
        /// <summary>
        /// Лунный котёл: у объекта есть покупка и магазин, имя начинается с «LunarCauldron»
        /// (у принтеров те же компоненты) и котёл принимает предметы известной редкости.
        /// </summary>
        private static bool IsCauldron(GameObject obj, out PurchaseInteraction purchase, out ShopTerminalBehavior shop)
        {
            purchase = obj != null ? obj.GetComponent<PurchaseInteraction>() : null;
            shop = obj != null ? obj.GetComponent<ShopTerminalBehavior>() : null;
            // Both components come back null for a null obj, so the checks short-circuit before
            // obj.name is read. Printers carry the same components, hence the name test.
            return purchase != null && shop != null
                && obj.name.StartsWith("LunarCauldron", StringComparison.Ordinal)
                && TierFor(purchase.costType).HasValue;
        }
    }
}

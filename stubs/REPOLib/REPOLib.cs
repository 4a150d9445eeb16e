// Stand-in for REPOLib's item registration: a registered item is offered in the game's shop.
namespace REPOLib.Modules
{
    public static class Items
    {
        /// <summary>The item put up for sale; null when there is no item or one of that name is already there.</summary>
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            if (itemAttributes == null || itemAttributes.item == null) return null;
            foreach (ItemAttributes sold in ShopManager.ItemsForSale)
                if (sold.item.itemName == itemAttributes.item.itemName) return null;
            ShopManager.ItemsForSale.Add(itemAttributes);
            return itemAttributes.item;
        }
    }
}

using System;
using System.Collections.Generic;

namespace RenriVan.Episode3.Unions
{
    /// <summary>One stored item line of a union vault: prefab name and count.</summary>
    [Serializable]
    public class VaultEntry
    {
        public string Item;

        public long Quantity;
    }

    /// <summary>
    /// A union's shared store, saved inside <see cref="Episode3Data.Vaults"/>. One entry per item
    /// prefab; an entry that reaches zero is removed.
    /// </summary>
    [Serializable]
    public class UnionVault
    {
        public UnionType Union = UnionType.None;

        public List<VaultEntry> Items = new List<VaultEntry>();

        private VaultEntry Find(string item)
        {
            if (Items == null) Items = new List<VaultEntry>();
            foreach (var e in Items)
                if (e != null && e.Item == item) return e;
            return null;
        }

        public void Deposit(string item, long qty)
        {
            if (string.IsNullOrEmpty(item) || qty <= 0) return;
            var e = Find(item);
            if (e == null) Items.Add(new VaultEntry { Item = item, Quantity = qty });
            else e.Quantity += qty;
        }

        public long GetQuantity(string item)
        {
            var e = Find(item);
            return e != null ? e.Quantity : 0;
        }

        /// <summary>Takes qty out; false (and nothing taken) when the vault holds fewer.</summary>
        public bool Withdraw(string item, int qty)
        {
            if (qty <= 0) return false;
            var e = Find(item);
            if (e == null || e.Quantity < qty) return false;
            e.Quantity -= qty;
            if (e.Quantity <= 0) Items.Remove(e);
            return true;
        }

        public long TotalUnits()
        {
            long n = 0;
            if (Items != null)
                foreach (var e in Items) if (e != null) n += e.Quantity;
            return n;
        }
    }
}

/*
 * Checks plugin loading. Host.Load, optionally given config text, writes the config file with
 * every setting, builds and registers each item, and fills the shop. The tests cover default and
 * overridden prices, an item switched off, and Register keeping a failing builder from stopping
 * the rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace BrilaNex.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void LoadWritesEverySettingAndRegistersEachItem()
        {
            Host.Load();
            string cfg = File.ReadAllText(Host.ConfigPath);
            foreach (string section in new[] { "[All-Seeing Monocle]", "[Pocket Compasses]", "[Decoy Bear]" })
                Assert.Contains(section, cfg);
            // The default for a setting not given in the config is written into the file.
            Assert.Contains("ExtractionCompassPrice = 2", cfg);
            string log = Host.Take();
            foreach (string item in new[] { "Pocket Enemy Compass", "Pocket Extraction Compass", "All-Seeing Monocle", "Decoy Bear" })
                Assert.Contains(item + " registered.", log);
            // Each of the four items adds one shop entry.
            Assert.Equal(4, ShopManager.ItemsForSale.Count);
        }

        [Fact]
        public void TheShopOffersEachItemAtItsConfiguredPrice()
        {
            // A price below 1 is clamped to $1K; the shop shows value x 4.
            Host.Load("[All-Seeing Monocle]\nPrice = 9\n\n[Decoy Bear]\nPrice = 0\n");
            // Keyed by item name; two shop entries with the same name would make ToDictionary
            // throw.
            var shop = ShopManager.ItemsForSale.ToDictionary(a => a.item.itemName, a => a.item);
            Assert.Equal("$9K", ShopManager.PriceText(shop["All-Seeing Monocle"]));
            Assert.Equal("$1K", ShopManager.PriceText(shop["Decoy Bear"]));
            // The compasses are not in the config text, so they keep their defaults of 5 and 2.
            Assert.Equal("$5K", ShopManager.PriceText(shop["Pocket Enemy Compass"]));
            Assert.Equal("$2K", ShopManager.PriceText(shop["Pocket Extraction Compass"]));
            Assert.Equal(SemiFunc.itemType.gun, shop["All-Seeing Monocle"].itemType);
            Assert.Equal(SemiFunc.itemType.tracker, shop["Decoy Bear"].itemType);
            Assert.Contains("nearest unfinished extraction point", shop["Pocket Extraction Compass"].description);
        }

        [Fact]
        public void AnItemSwitchedOffIsNeitherBuiltNorRegistered()
        {
            Host.Load("[Decoy Bear]\nEnabled = false\n");
            Assert.Contains("Decoy Bear is switched off in the config.", Host.Take());
            Assert.DoesNotContain(ShopManager.ItemsForSale, a => a.item.itemName == "Decoy Bear");
            // The switched-off bear leaves three items for sale.
            Assert.Equal(3, ShopManager.ItemsForSale.Count);
        }

        [Fact]
        public void ABuilderThatFailsIsLoggedAndTheOthersStillLoad()
        {
            Host.Load();
            // Register is private and static and takes a name and a builder, so it is invoked
            // through reflection.
            MethodInfo register = typeof(Plugin).GetMethod("Register", BindingFlags.NonPublic | BindingFlags.Static);
            register.Invoke(null, new object[] { "Broken Thing", (Func<GameObject>)(() => throw new InvalidOperationException("boom")) });
            register.Invoke(null, new object[] { "Empty Thing", (Func<GameObject>)(() => null) });
            string log = Host.Take();
            // A throwing builder is logged with its exception type and message, a null result is
            // logged as not built, and neither adds a shop entry, so the count stays 4.
            Assert.Contains("Building the Broken Thing failed: System.InvalidOperationException: boom", log);
            Assert.Contains("Empty Thing could not be built; it will not be available.", log);
            Assert.Equal(4, ShopManager.ItemsForSale.Count);
        }
    }
}

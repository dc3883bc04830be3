/*
 * Checks that the plug-in registers and removes its payment type, and that the JSON cache survives
 * a reload. Parallel runs are switched off for the whole assembly because the fronts store
 * themselves in the static PluginContext, and the settings and the payment processor are static
 * too, so concurrent tests would overwrite each other.
 */
using System;
using System.IO;
using System.Linq;
using Common.Cache;
using Get.Plugin.Fitness1C.Models.DTOs;
using Resto.Front.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Plugin.Fitness1C.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Load_RegistersPaymentTypeAndDisposeTakesItAway()
        {
            // The front comes first so that the plug-in built next registers its payment type with
            // it.
            var front = new InMemoryFront(Path.Combine(Path.GetTempPath(), "fitness1c-tests"));

            var plugin = new Fitness1CPlugin();

            Assert.Equal("1C Fitness API", front.GetActivePaymentTypes(Fitness1CPlugin.PaymentProcessor).Single().Name);
            plugin.Dispose();
            Assert.Empty(front.GetActivePaymentTypes(Fitness1CPlugin.PaymentProcessor));
        }

        [Fact]
        public void SerializableCache_ChangesAreSeenOnTheSameFile()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            var orderId = Guid.NewGuid();

            // Each step uses a new instance on the same path, so the asserts prove the data went
            // through the file rather than through memory.
            new SerializableCache<Guid, (Balance balance, string phone)>(path).AddOrUpdate(orderId, (new Balance { Balane = 10m, InClub = true }, "+79160000001"));
            var reloaded = new SerializableCache<Guid, (Balance balance, string phone)>(path);
            Assert.True(reloaded.TryGetById(orderId, out var pair));
            Assert.Equal(10m, pair.balance.Balane);
            Assert.Equal("+79160000001", pair.phone);

            // Delete removed the key, so it rewrites the file, and a third instance no longer
            // finds it.
            reloaded.Delete(orderId);
            Assert.False(new SerializableCache<Guid, (Balance balance, string phone)>(path).TryGetById(orderId, out _));
        }
    }
}

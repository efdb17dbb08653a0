using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Items.Scripts;
using Assets.Project.NPCs.Scripts;
using Assets.Project.NPCs.Scripts.Cutscenes;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class NpcsTests : GameTest
    {
        [Fact]
        public void MerchantOpensHisShopAndTradesCoinsForGoods()
        {
            Boot("World");
            Player.Run("frames 1");
            Player.Run("spawn Elias MerchantNpc 2 0 0");
            Player.Run("set Elias MerchantNpc.definition res:Merchants/Elias");
            Player.Run("frames 1");
            var elias = UnityPlayer.Player.Find("Elias").GetComponent<MerchantNpc>();
            MerchantNpc opened = null;
            MerchantNpc.OpenShop = m => { opened = m; return true; }; // as the shop window hooks it
            elias.Interact();
            Assert.Same(elias, opened);

            Assert.True(InventoryManager.Instance.GiveToPlayer(new Item(ItemCatalog.Find("core:copper_coin"), 60)));
            var bags = MerchantTrade.PlayerContainers(InventoryManager.Instance);
            Assert.True(MerchantTrade.TryTrade(elias.definition, bags, "core:health_potion", 2, true, out _));
            Assert.Equal(10, MerchantTrade.Count(bags, "core:copper_coin"));
            Assert.Equal(2, MerchantTrade.Count(bags, "core:health_potion"));
            Assert.False(MerchantTrade.TryTrade(elias.definition, bags, "core:health_potion", 1, true, out var why));
            Assert.Equal("You don't have enough coins.", why);
            Assert.True(MerchantTrade.TryTrade(elias.definition, bags, "core:health_potion", 1, false, out _));
            Assert.Equal(20, MerchantTrade.Count(bags, "core:copper_coin"));
            Assert.Equal(1, MerchantTrade.Count(bags, "core:health_potion"));
        }

        [Fact]
        public void ExitCutscenePlaysFromItsTriggerToItsOutcome()
        {
            Boot("World");
            Player.Run("frames 1");
            Storage.Player.Set(EstrondoNoMoinho.EscapedKey, 1);
            Player.Run("spawn Exit TunnelExitCutscene");
            Player.Run("set Exit TunnelExitCutscene.endPoint 1,0,1");
            Player.Run("frames 3");
            var exit = UnityPlayer.Player.Find("Exit").GetComponent<TunnelExitCutscene>();
            Assert.True(exit.IsRunning);
            Assert.True(Cutscene.IsPlaying);
            Assert.Equal(-1, Storage.Player.Get(TunnelExitCutscene.SeenKey, -1));
            Player.Run("frames 300");
            Assert.False(exit.IsRunning);
            Assert.False(exit.Skipped);
            Assert.False(Cutscene.IsPlaying);
            Assert.Equal(1, Storage.Player.Get(TunnelExitCutscene.SeenKey, -1));
            var end = Cutscene.Hero.Transform.position;
            Assert.True(Mathf.Abs(end.x - 1f) < 0.01f && Mathf.Abs(end.z - 1f) < 0.01f, end.ToString()); // put at the end pose
        }

        [Fact]
        public void ASkippedCutsceneEndsAtOnceWithItsOutcome()
        {
            Boot("World");
            Player.Run("frames 1");
            Storage.Player.Set(EstrondoNoMoinho.EscapedKey, 1);
            Player.Run("spawn Exit TunnelExitCutscene");
            Player.Run("frames 3");
            var exit = UnityPlayer.Player.Find("Exit").GetComponent<TunnelExitCutscene>();
            Cutscene.RequestSkip();
            Player.Run("frames 2");
            Assert.True(exit.Skipped);
            Assert.False(Cutscene.IsPlaying);
            Assert.Equal(1, Storage.Player.Get(TunnelExitCutscene.SeenKey, -1));
        }
    }
}

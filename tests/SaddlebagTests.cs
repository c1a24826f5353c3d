/*
 * Checks the saddlebag container that a spawned Lox carries. G opens it with the size and name
 * from the .cfg file. It must hide, and G must find nothing, while the saddle is off. Its items
 * drop only on the peer that owns the dying Lox.
 */
using System.IO;
using MountTweaks;
using UnityEngine;
using Xunit;

public class SaddlebagTests
{
    [Fact]
    public void GOpensTheBagsOfTheSizeSetInTheCfgFile()
    {
        Game.Reset();
        Game.Spawn();
        Assert.Contains("[Inventory] Saddlebags 6 x 3 (CartBkg background): no items", Game.Run("G"));
        string cfg = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        // The "##" line is skipped by the config reader as a comment. A width of 20 comes out as 8
        // columns, so the width is capped.
        File.WriteAllText(cfg, "[Saddlebags]\n## Inventory columns\nWidth = 20\nHeight = 2\nName = Panniers\n");
        Game.Reset();
        Game.Spawn();
        string output = Game.Run("G");
        // Deleted before the assertion so later tests read the defaults even if this one fails.
        File.Delete(cfg);
        Assert.Contains("[Inventory] Panniers 8 x 2", output);
    }

    [Fact]
    public void TheBagsHideWithoutASaddleAndGThenFindsNone()
    {
        Game.Reset();
        Assert.Contains("[HUD] No saddled Lox nearby", Game.Run("G"));
        Character lox = Game.Spawn();
        GameObject bags = lox.GetComponentInChildren<Container>().gameObject;
        ZNetView nview = lox.GetComponent<ZNetView>();
        foreach (bool saddled in new[] { false, true })
        {
            // The saddle state is set both in the ZDO and through the RPC, as a real saddle change
            // would set it.
            nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, saddled);
            nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", saddled);
            string output = Game.Run("", "G");
            Assert.All(bags.GetComponentsInChildren<Renderer>(), r => Assert.Equal(saddled, r.enabled));
            Assert.All(bags.GetComponentsInChildren<Collider>(), c => Assert.Equal(saddled, c.enabled));
            Assert.Equal(!saddled, output.Contains("[HUD] No saddled Lox nearby"));
            // The inventory is closed each round, because an open inventory blocks G on the next
            // pass.
            InventoryGui.Hide();
        }
    }

    [Fact]
    public void ADyingLoxDropsItsBagsOnItsOwnerAlone()
    {
        Game.Reset();
        foreach (bool owned in new[] { false, true })
        {
            Character lox = Game.Spawn();
            Container bags = lox.GetComponentInChildren<Container>();
            var wood = new GameObject("Wood");
            Assert.True(bags.GetInventory().AddItem(wood));
            Vector3 at = bags.transform.position;
            if (!owned)
                lox.GetComponent<ZNetView>().GetZDO().m_owner = 2;
            lox.OnDeath();
            Assert.Equal(owned, wood.activeInHierarchy);
            Assert.Equal(owned ? 0 : 1, bags.GetInventory().NrOfItems());
            if (owned)
                Assert.Equal(at, wood.transform.position);
        }
    }
}

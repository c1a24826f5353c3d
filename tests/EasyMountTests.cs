/*
 * Checks how E acts on a tamed Lox. It mounts when the saddle is on and easy mount is enabled, and
 * it pets the Lox otherwise. Shift+E renames the Lox instead of mounting.
 */
using MountTweaks;
using Xunit;

public class EasyMountTests
{
    [Fact]
    public void ERidesASaddledTamedLoxWhoseHoverTextOffersRide()
    {
        Player player = Game.Reset();
        Character lox = Game.Spawn();
        Tameable tameable = lox.GetComponent<Tameable>();
        // The hover text's lines are joined with " | " so one comparison checks every line and
        // their order.
        Assert.Equal("Lox ( Tame ) | [E] Ride | [Shift+E] Rename", tameable.GetHoverText().Replace("\n", " | "));
        Game.Run("E");
        Assert.Same(tameable.m_saddle, player.GetDoodadController());
        Assert.True(lox.HaveRider());
    }

    [Fact]
    public void ShiftERenamesAndAnUnsaddledLoxOrEasyMountOffIsPetted()
    {
        Player player = Game.Reset();
        Character lox = Game.Spawn();
        Assert.Contains("[TextInput] Rename", Game.Run("LeftShift+E"));
        Assert.Null(player.GetDoodadController());
        Game.Run("Escape");

        ZNetView nview = lox.GetComponent<ZNetView>();
        // The saddle is removed through the RPC that every peer receives, as the game does, rather
        // than by editing the object.
        nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
        Assert.Contains("[HUD] Lox is happy", Game.Run("E"));
        Assert.Null(player.GetDoodadController());

        nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
        // Set directly, not through the .cfg file; the next Game.Reset reloads the config and
        // brings back the value from the file or the default.
        Plugin.EasyMountEnabled.Value = false;
        Assert.Contains("[HUD] Lox is happy", Game.Run("E"));
        Assert.Contains("Pet", lox.GetComponent<Tameable>().GetHoverText());
        Assert.Null(player.GetDoodadController());
    }
}

/*
 * Opens each blocker in turn and presses F9, Ctrl+F9 and G, none of which may print a HUD message
 * or open the inventory, then closes the blocker. The last blocker opens the inventory with G
 * itself. A closing F9 proves the hotkeys work again once every blocker is closed.
 */
using System;
using Xunit;

public class HotkeyTests
{
    [Fact]
    public void EachHotkeyIsIgnoredWhileThePlayerIsDeadTypingOrInAMenu()
    {
        Assert.Contains("[Info   :MountTweaks] MountTweaks 1.0.0 loaded", Game.LoadLog);
        Player player = Game.Reset();
        // The default spawn is a robot Lox, so the closing F9 turns it back into a Lox.
        Game.Spawn();
        (Action open, Action close)[] blockers =
        {
            (() => player.m_dead = true, () => player.m_dead = false),
            (() => Chat.instance.m_hasFocus = true, () => Chat.instance.m_hasFocus = false),
            (() => Console.s_visible = true, () => Console.s_visible = false),
            (() => TextInput.RequestText("$hud_rename"), TextInput.Hide),
            (() => Menu.s_visible = true, () => Menu.s_visible = false),
            (() => Game.Run("G"), InventoryGui.Hide),
        };
        foreach ((Action open, Action close) in blockers)
        {
            open();
            string output = Game.Run("F9", "LeftControl+F9", "G");
            Assert.DoesNotContain("[HUD]", output);
            Assert.DoesNotContain("[Inventory]", output);
            close();
        }
        Assert.Contains("[HUD] Ironhauler: back to Lox", Game.Run("F9"));
    }
}

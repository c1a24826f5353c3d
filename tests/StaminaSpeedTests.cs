/*
 * Checks the ridden-mount tweaks by moving a Lox for one-second steps and reading its saddle's
 * stamina. With the defaults, a ridden Lox doubles max stamina from 100 to 200 and runs at 4 × 1.5
 * = 6 m. The Ironhauler form runs at 4 × 1.8 = 7.2 m. Running drains 10 × 0.5 = 5 and an idle
 * second regains 2 × 1.5 = 3. The base fields stay unchanged, and a Lox without a rider keeps its
 * plain speed.
 */
using MountTweaks;
using UnityEngine;
using Xunit;

public class StaminaSpeedTests
{
    /// <summary>
    /// Straight-line distance the mount moves during one second of the given input.
    /// </summary>
    static float Covered(Character mount, string line)
    {
        Vector3 from = mount.transform.position;
        Game.Run(line);
        return Vector3.Distance(from, mount.transform.position);
    }

    [Fact]
    public void ARiddenLoxRunsFasterLongerAndRegainsMoreWithTheDefaults()
    {
        Game.Reset();
        Character lox = Game.Spawn(robot: false);
        Sadle saddle = lox.GetComponent<Tameable>().m_saddle;
        Game.Run("E");
        Assert.Equal(200f, saddle.GetMaxStamina());
        Assert.Equal(4f * 1.5f, Covered(lox, "LeftShift+W"), 3);
        Assert.Equal(200f - 10f * 0.5f, saddle.GetStamina(), 3);
        Game.Run("");
        // One idle second after running: 195 + 3 = 198.
        Assert.Equal(195f + 2f * 1.5f, saddle.GetStamina(), 3);
        Game.Run("F9");
        Assert.Equal(4f * 1.8f, Covered(lox, "LeftShift+W"), 3);
        Assert.Equal((1f, 2f, 4f), (lox.m_walkSpeed, lox.m_speed, lox.m_runSpeed));
        // The fields keep their base values, so the multipliers apply only where the values are
        // read.
        Assert.Equal((100f, 2f, 1f, 10f, 20f), (saddle.m_maxStamina, saddle.m_staminaRegen,
            saddle.m_staminaRegenHungry, saddle.m_runStaminaDrain, saddle.m_swimStaminaDrain));

        Character riderless = Game.Spawn();
        riderless.m_moveDir = Vector3.forward;
        riderless.m_run = true;
        // No rider, so it covers its plain run speed of 4 m in the second.
        Assert.Equal(4f, Covered(riderless, ""), 3);
    }

    [Fact]
    public void WithSwimDrainZeroASwimmingMountKeepsItsStamina()
    {
        Game.Reset();
        Character lox = Game.Spawn();
        Sadle saddle = lox.GetComponent<Tameable>().m_saddle;
        Game.Run("E");
        lox.m_swimming = true;
        Plugin.SwimStaminaDrain.Value = 0f;
        Game.Run("W");
        Assert.Equal(200f, saddle.GetStamina());
        Plugin.SwimStaminaDrain.Value = 0.5f;
        Game.Run("W");
        // With the setting back at 0.5, one second of swimming costs 20 × 0.5 = 10, leaving 190.
        Assert.Equal(200f - 20f * 0.5f, saddle.GetStamina(), 3);
    }
}

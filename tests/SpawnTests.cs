/*
 * Checks the Ctrl+F9 spawn. The host or an admin gets a tamed, saddled Lox with bags, a robot by
 * default, set in front of the player. Anyone else only gets a refusal message. Ctrl+F9 near a
 * tamed Lox spawns a new one and leaves the old one as it is.
 */
using System.Linq;
using MountTweaks;
using UnityEngine;
using Xunit;

public class SpawnTests
{
    [Fact]
    public void CtrlF9AsHostMakesATamedSaddledRobotLoxFiveMetresAhead()
    {
        Game.Reset();
        int before = Character.GetAllCharacters().Count;
        Assert.Contains("[HUD] Tamed Lox ready - press E to ride", Game.Run("LeftControl+F9"));
        Character lox = Assert.Single(Character.GetAllCharacters().Skip(before));
        // Game.Reset puts the player at the origin, so the Lox lands 5 metres ahead along z and 1
        // metre up.
        Assert.Equal(new Vector3(0f, 1f, 5f), lox.transform.position);
        Assert.True(lox.IsTamed());
        Assert.True(lox.GetComponent<Tameable>().m_saddle.gameObject.activeInHierarchy);
        Assert.NotNull(lox.GetComponent<LoxPack>());
        Assert.True(lox.GetComponent<RobotSkin>().IsRobot);
        Assert.False(Game.Spawn(robot: false).GetComponent<RobotSkin>().IsRobot);
    }

    [Fact]
    public void OnlyTheHostOrAnAdminMaySpawn()
    {
        Game.Reset();
        // Neither host nor admin, so nothing may be created.
        ZNet.instance.m_isServer = false;
        int before = Character.GetAllCharacters().Count;
        Assert.Contains("[HUD] Lox spawn: only host or admins", Game.Run("LeftControl+F9"));
        Assert.Equal(before, Character.GetAllCharacters().Count);
        ZNet.instance.m_isAdmin = true;
        Assert.Contains("[HUD] Tamed Lox ready", Game.Run("LeftControl+F9"));
    }

    [Fact]
    public void CtrlF9ByATamedLoxDoesNotToggleIt()
    {
        Game.Reset();
        Character lox = Game.Spawn(robot: false);
        Assert.DoesNotContain("IRONHAULER", Game.Run("LeftControl+F9"));
        Assert.False(lox.GetComponent<RobotSkin>().IsRobot);
    }
}

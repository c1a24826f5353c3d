/*
 * Covers the F9 toggle between the Lox and its Ironhauler form. Each test spawns a plain Lox and
 * checks which Lox is chosen or how its model changes. The robot form hides every skinned mesh and
 * adds parts named "Ironhauler_part" under the skeleton's bones. A second F9 must bring back the
 * exact renderer state and remove every part. Which Lox is chosen depends on riding, distance and
 * tameness. A skeleton the mod does not recognise leaves the Lox untouched and logs a warning.
 */
using System.Linq;
using MountTweaks;
using UnityEngine;
using Xunit;

public class IronhaulerTests
{
    static bool IsRobot(Character lox) => lox.GetComponent<RobotSkin>().IsRobot;

    [Fact]
    public void F9BuildsTheFormOnATamedLoxAndF9AgainRestoresItExactly()
    {
        Game.Reset();
        Character lox = Game.Spawn(robot: false);
        // Includes inactive children, so the snapshot before the toggle also records renderers
        // that are turned off.
        string Renderers() => string.Join(" ", lox.GetComponentsInChildren<Renderer>(true).Select(r => r.name + ":" + r.enabled));
        string before = Renderers();

        Assert.Contains("[HUD] IRONHAULER: TRANSFORM!", Game.Run("F9"));
        Assert.True(IsRobot(lox));
        Assert.All(lox.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.False(r.enabled));
        Transform[] parts = lox.GetComponentsInChildren<Transform>(true).Where(t => t.name == "Ironhauler_part").ToArray();
        // spine1, Hip, Neck, Head and the twelve leg bones.
        Assert.Equal(16, parts.Select(part => part.parent).Distinct().Count());
        Assert.Contains(parts, part => part.parent.name == "Head");

        Assert.Contains("[HUD] Ironhauler: back to Lox", Game.Run("F9"));
        Assert.False(IsRobot(lox));
        Assert.Equal(before, Renderers());
        Assert.DoesNotContain(lox.GetComponentsInChildren<Transform>(true), t => t.name == "Ironhauler_part");
    }

    [Fact]
    public void TheRiddenLoxWinsOverANearerOne()
    {
        Player player = Game.Reset();
        Character ridden = Game.Spawn(robot: false);
        Game.Run("E");
        Character nearer = Game.Spawn(robot: false);
        // Placing the second Lox on the player makes it strictly nearer, so only the rule that
        // prefers the ridden mount can pick the first one.
        nearer.transform.position = player.transform.position;
        Game.Run("F9");
        Assert.True(IsRobot(ridden));
        Assert.False(IsRobot(nearer));
    }

    [Fact]
    public void ALoxEightMetresAwayOrUntamedIsNotChosen()
    {
        Game.Reset();
        Character lox = Game.Spawn(robot: false);
        // Exactly 8 metres is already out of range.
        lox.transform.position = new Vector3(0f, 0f, 8f);
        Assert.Contains("[HUD] No tamed Lox nearby", Game.Run("F9"));
        // Moved back inside 8 metres so that only the Lox's untamed state can reject it.
        lox.transform.position = new Vector3(0f, 0f, 7.9f);
        lox.m_tamed = false;
        Assert.Contains("[HUD] No tamed Lox nearby", Game.Run("F9"));
        Assert.False(IsRobot(lox));
    }

    [Fact]
    public void AToggleAskedByAPeerThatDoesNotOwnTheLoxReachesTheOwner()
    {
        Game.Reset();
        Character lox = Game.Spawn(robot: false);
        ZNetView nview = lox.GetComponent<ZNetView>();
        // Giving the Lox's ZDO another owner id makes the local peer a non-owner, yet the toggle
        // still shows on the Lox.
        nview.GetZDO().m_owner = 2;
        Assert.False(nview.IsOwner());
        Assert.Contains("[HUD] IRONHAULER: TRANSFORM!", Game.Run("F9"));
        Assert.True(IsRobot(lox));
    }

    [Fact]
    public void ASkeletonWithoutHeadStaysALoxAndWarns()
    {
        Game.Reset();
        Character lox = Game.Spawn(robot: false);
        // Renaming the Head bone is enough to fail recognition, and the Lox keeps its skinned
        // meshes visible.
        lox.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Head").name = "Jaw";
        Assert.Contains("[Warning:MountTweaks] Ironhauler: Lox skeleton not recognised", Game.Run("F9"));
        Assert.False(IsRobot(lox));
        Assert.All(lox.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.True(r.enabled));
    }
}

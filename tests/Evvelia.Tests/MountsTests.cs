using System.Text.RegularExpressions;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Tests;

/// <summary>Mounts and jumping: the two autotest runs, and the jump rules the client applies before it sends a jump.</summary>
public class MountsTests
{
    [Fact]
    public void MountThenJump_RidesFasterAndDismounts_ThenJumpsOnFootAndMounted_EndToEnd()
    {
        using var server = new GameServer();
        // --mount gets boz_at by GM, equips, unequips and equips it, mounts from the bar, rides and dismounts;
        // the mount stays equipped, so --jump on the same character jumps mounted too.
        var mount = Summary(Run.Smoke(server, "smoke_binek", "--mount", 150));
        Assert.Contains("binme=1 inme=1", mount);
        Assert.True(float.Parse(Regex.Match(mount, @"hız=([\d.]+)m/sn").Groups[1].Value,
            System.Globalization.CultureInfo.InvariantCulture) >= 6.9f, mount);

        var jump = Summary(Run.Smoke(server, "smoke_binek", "--jump", 120));
        Assert.Contains("at_tepe=", jump);
        Assert.Contains("zıplama=3 onay=3 onaysız=0 iniş=3", jump);
        Assert.Contains("düzeltme=0", jump);
    }

    static string Summary(string output) => output.Split('\n').Single(l => l.StartsWith("SMOKE OK"));

    [Fact]
    public void JumpBlockedReason_AirborneBeforeCooldown_CooldownInWholeTicks()
    {
        // In the air and on cooldown at once: the press counts as "airborne" (the smoke's second press).
        Assert.Equal(JumpErrorCodes.Airborne, Formulas.JumpBlockedReason(false, true, 3, 20, false, false, false));
        Assert.Equal(JumpErrorCodes.Dead, Formulas.JumpBlockedReason(true, true, 3, 20, true, true, true));
        // One second of cooldown: 20 ticks at 20/s, 30 at 30/s; an unknown rate counts as 20/s.
        // The client counts floor((now - jumpAt - 0.05) × rate): a press 0.7 s after the jump (just landed) is 13.
        Assert.Equal(JumpErrorCodes.Cooldown, Formulas.JumpBlockedReason(false, false, 13, 20, false, false, false));
        Assert.Equal(JumpErrorCodes.Cooldown, Formulas.JumpBlockedReason(false, false, 19, 20, false, false, false));
        Assert.Null(Formulas.JumpBlockedReason(false, false, 20, 20, false, false, false));
        Assert.Equal(JumpErrorCodes.Cooldown, Formulas.JumpBlockedReason(false, false, 29, 30, false, false, false));
        Assert.Null(Formulas.JumpBlockedReason(false, false, 20, 0, false, false, false));
        // After the cooldown: casting, then stun, then root.
        Assert.Equal(JumpErrorCodes.Casting, Formulas.JumpBlockedReason(false, false, 40, 20, true, true, true));
        Assert.Equal(JumpErrorCodes.Stunned, Formulas.JumpBlockedReason(false, false, 40, 20, false, true, true));
        Assert.Equal(JumpErrorCodes.Rooted, Formulas.JumpBlockedReason(false, false, 40, 20, false, false, true));
    }

    [Fact]
    public void JumpHeight_ParabolaOf065Seconds_Peaks09OnFootAnd80PercentMounted()
    {
        Assert.Equal(0f, Formulas.JumpHeight(0f, false));
        Assert.Equal(0f, Formulas.JumpHeight(-0.1f, false));
        Assert.Equal(0f, Formulas.JumpHeight(0.65f, false));
        Assert.Equal(0.9f, Formulas.JumpHeight(0.325f, false), 3);
        Assert.Equal(0.72f, Formulas.JumpHeight(0.325f, true), 3);
        // Symmetric about the middle, and above 0.72 m on foot around the peak (the running-jump shot).
        Assert.Equal(Formulas.JumpHeight(0.1f, false), Formulas.JumpHeight(0.55f, false), 4);
        Assert.True(Formulas.JumpHeight(0.25f, false) > 0.72f);
    }
}

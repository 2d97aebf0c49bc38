/*
 * Unit tests that call the flight rules directly with chosen inputs and time steps and check exact
 * results: energy drain, recharge, clamping and save reading; when sprint, jump and the form
 * toggle fire; and the pitch cap, landing rule and speed limits.
 */
using HearthBird.Core;
using System;
using System.Collections.Generic;
using Xunit;

namespace HearthBird.Tests;

public class CoreTests
{
    [Fact]
    public void EnergyDrainsInFifteenSecondsFasterSprintingAndRechargesWithinItsBounds()
    {
        var energy = new FlightEnergy();
        // Full energy is 100 and drains at 100/15 per second, so 7.5 s leaves 50; with the third
        // argument true the drain is multiplied by 1.15.
        energy.Step(7.5, true, false);
        Assert.Equal(50.0, energy.Value, 6);
        energy.Step(1.0, true, true);
        Assert.Equal(50.0 - 100.0 / 15.0 * 1.15, energy.Value, 6);
        energy.Step(100.0, true, false);
        Assert.Equal(0.0, energy.Value);
        // Recharge from empty gives 10 in 6 s, so a full refill takes 60 s; the negative and NaN
        // steps that follow must change nothing.
        energy.Step(6.0, false, false);
        Assert.Equal(10.0, energy.Value, 6);
        energy.Step(-1.0, false, false);
        energy.Step(double.NaN, true, false);
        Assert.Equal(10.0, energy.Value, 6);
        energy.Step(1000.0, false, false);
        Assert.Equal(100.0, energy.Value);
    }

    [Fact]
    public void EnergySaveIsReadFromTheCurrentKeyThenTheLegacyOneAndBadValuesAreIgnoredOrClamped()
    {
        // The current key wins over the legacy one, and with neither present ReadSave gives null.
        Assert.Equal("40", FlightEnergy.ReadSave(new Dictionary<string, string> { [FlightEnergy.SaveKey] = "40", [FlightEnergy.LegacySaveKey] = "10" }));
        Assert.Equal("10", FlightEnergy.ReadSave(new Dictionary<string, string> { [FlightEnergy.LegacySaveKey] = "10" }));
        Assert.Null(FlightEnergy.ReadSave(new Dictionary<string, string>()));
        // A NaN reading gives full energy, and out-of-range numbers are clamped to 0..100.
        Assert.Equal(100.0, new FlightEnergy("NaN").Value);
        Assert.Equal(100.0, new FlightEnergy("250").Value);
        Assert.Equal(0.0, new FlightEnergy("-3").Value);
        // Save must keep full precision, so reading it back gives exactly the same value.
        var saved = new FlightEnergy("12.5");
        saved.Step(0.1, true, true);
        Assert.Equal(saved.Value, new FlightEnergy(saved.Save()).Value);
    }

    [Fact]
    public void SprintFollowsTheHeldKeyOrTogglesAndStopsWhileInputIsBlocked()
    {
        var sprint = new BirdSprint();
        // With the second argument false, sprint follows the held key; with it true, each fresh
        // press flips sprint and release keeps it, but a key already down when that mode begins
        // flips nothing.
        Assert.True(sprint.Update(true, false, true));
        Assert.False(sprint.Update(true, true, true));
        Assert.False(sprint.Update(false, true, true));
        Assert.True(sprint.Update(true, true, true));
        Assert.True(sprint.Update(false, true, true));
        Assert.False(sprint.Update(true, true, true));
        Assert.True(sprint.Update(true, false, true));
        // Blocked input forces sprint off, and a key still held afterwards does not count as a
        // fresh press.
        Assert.False(sprint.Update(true, false, false));
        Assert.False(sprint.Update(true, true, true));
    }

    [Fact]
    public void JumpFiresOnAFreshPressButNotOnOneBegunWhileBlockedOrOnTheConfirmingButton()
    {
        var jump = new BirdJump();
        Assert.True(jump.Update(true, false, false, true));
        Assert.False(jump.Update(true, false, false, true));
        // A default struct is a fresh state; a press begun while the fourth argument is false
        // never fires, even once it turns true.
        jump = default;
        Assert.False(jump.Update(true, false, false, false));
        Assert.False(jump.Update(true, false, false, true));
        jump.Arm(true);
        Assert.True(jump.Update(true, false, false, true));
        jump.Arm(true);
        Assert.False(jump.Update(false, true, true, true));
        Assert.False(jump.Update(false, false, false, true));
        Assert.True(jump.Update(false, true, true, true));
    }

    [Fact]
    public void ToggleFiresOncePerPressAndAPressWhileBlockedIsSpent()
    {
        var toggle = new BirdToggleInput();
        Assert.True(toggle.Update(true, true));
        Assert.False(toggle.Update(true, true));
        Assert.False(toggle.Update(false, true));
        // A press seen while blocked is spent and does not fire when the block lifts with the key
        // still held.
        Assert.False(toggle.Update(true, false));
        Assert.False(toggle.Update(true, true));
    }

    [Fact]
    public void FlightCapsPitchAndLandsOnlyAfterAirtimeOnContactWhenLevelOrLanding()
    {
        // Inputs of 1 and -5 both hit the cap, a sine of .64, about 39.8 degrees, so input is
        // limited before use.
        Assert.Equal(Math.Asin(.64), BirdFlight.Pitch(1f), 5);
        Assert.Equal(-Math.Asin(.64), BirdFlight.Pitch(-5f), 5);
        Assert.True(BirdFlight.CanLand(.5f, true, 0f, false));
        Assert.False(BirdFlight.CanLand(.4f, true, 0f, true));
        Assert.False(BirdFlight.CanLand(.5f, false, 0f, true));
        Assert.False(BirdFlight.CanLand(.5f, true, .5f, false));
        Assert.True(BirdFlight.CanLand(.5f, true, .5f, true));
    }

    [Fact]
    public void SpeedAimsAtItsPitchAndSprintTargetWithinBoundsAndStopsShortOfObstacles()
    {
        // Level flight aims at 12, a climb at the cap at 9, and a sprinting dive at exactly 22; a
        // NaN pitch counts as level.
        Assert.Equal(12f, BirdFlight.TargetSpeed(0f, false), 4);
        Assert.Equal(9f, BirdFlight.TargetSpeed(.64f, false), 4);
        Assert.Equal(22f, BirdFlight.TargetSpeed(-1f, true));
        Assert.Equal(12f, BirdFlight.TargetSpeed(float.NaN, false), 4);
        // From 0, one second gains 10; from 20, it loses 4; a zero step changes nothing.
        Assert.Equal(10f, BirdFlight.StepSpeed(0f, 0f, false, 1f), 4);
        Assert.Equal(16f, BirdFlight.StepSpeed(20f, 0f, false, 1f), 4);
        Assert.Equal(7f, BirdFlight.StepSpeed(7f, 0f, false, 0f));
        // A hit .54 away allows .5 m in .1 s, so the speed is 5; a hit .01 away, a NaN distance or
        // a zero step all give 0.
        Assert.Equal(10f, BirdFlight.SweptSpeed(10f, .1f, null));
        Assert.Equal(5f, BirdFlight.SweptSpeed(10f, .1f, .54f), 4);
        Assert.Equal(0f, BirdFlight.SweptSpeed(10f, .1f, .01f));
        Assert.Equal(0f, BirdFlight.SweptSpeed(10f, .1f, float.NaN));
        Assert.Equal(0f, BirdFlight.SweptSpeed(10f, 0f, null));
    }
}

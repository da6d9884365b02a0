using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;
using static System.Windows.Forms.Keys;

// The stand-in world is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AirwolfModTests : IDisposable
{
    private readonly StringWriter output = new StringWriter();
    private readonly AirwolfMod script;

    /// <summary>
    /// Order matters: output is redirected before anything logs, so the script's startup lines are
    /// captured. Reset empties World.Models, so the airwolf model must be added after it and before
    /// the script is created.
    /// </summary>
    public AirwolfModTests()
    {
        Console.SetOut(output);
        World.Reset();
        World.Models.Add(new Model("airwolf").Hash);
        script = new AirwolfMod();
    }

    /// <summary>
    /// Raises the script's Aborted handlers, as the host does on closing, so each test's script is
    /// unloaded before the next test builds its own.
    /// </summary>
    public void Dispose() => script.Abort();

    private static Ped Player => Game.Player.Character;

    /// <summary>
    /// Searches everything logged since the constructor, so a line from any earlier step of the
    /// same test also counts.
    /// </summary>
    private bool Saw(string line) => output.ToString().Contains(line);

    // Keys as the host hands them: each pressed and released, then one tick.
    private void Press(params Keys[] keys)
    {
        foreach (Keys key in keys)
            script.Press(key);
        script.RaiseTick();
    }

    /// <summary>
    /// Seats the player the way the host's vehicle command does, minus the nearest-vehicle search,
    /// then ticks so the script sees the new seat within a frame.
    /// </summary>
    private void Enter(Vehicle vehicle)
    {
        Player.CurrentVehicle = vehicle;
        Player.Position = vehicle.Position;
        script.RaiseTick();
    }

    /// <summary>
    /// No other vehicle exists after World.Reset, so the one the cheat word creates is the only one
    /// and Single() finds it.
    /// </summary>
    private Vehicle SeatedInAirwolf()
    {
        Press(A, I, R, W, O, L, F);
        Vehicle airwolf = World.Entities.OfType<Vehicle>().Single();
        Enter(airwolf);
        return airwolf;
    }

    private int Sound(string field) => (int)typeof(AirwolfMod).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(script);

    // Sounds play on the thread pool: waits for the expected count, then a little longer for any extra play.
    private int Plays(string field, int expected = 1)
    {
        // Matches both "depuis le début" and "reprise" plays; the space before the colon keeps
        // channel 1 from also counting channel 10.
        string line = "canal " + Sound(field) + " : lecture";
        Func<int> count = () => output.ToString().Split('\n').Count(l => l.Contains(line));
        // Polls for up to 100 × 20 ms = 2 s; the extra 50 ms sleep then lets a surplus play show
        // up, so an exact-count assertion can fail.
        for (int i = 0; i < 100 && count() < expected; i++)
            Thread.Sleep(20);
        Thread.Sleep(50);
        return count();
    }

    private static bool DoorOpen(Vehicle vehicle, int door) => Function.Call<bool>(Hash.IS_VEHICLE_DOOR_FULLY_OPEN, vehicle, door);

    [Fact]
    public void LoadsTheFiveSounds()
    {
        int[] sounds = new[] { "doorOpenSound", "buttonSound", "weaponSound", "turboSound", "musicStream" }.Select(Sound).ToArray();
        Assert.DoesNotContain(0, sounds);
        Assert.Equal(5, sounds.Distinct().Count());
        Assert.False(Saw("Erreur"));
    }

    [Fact]
    public void SpawnsTheAirwolfAheadAfterTheWholeSequence()
    {
        // An X in the middle of the word spawns nothing, and typing the whole word afterwards
        // still works.
        Press(A, I, X, R, W, O, L, F);
        Assert.Empty(World.Entities.OfType<Vehicle>());
        Press(A, I, R, W, O, L, F);
        Vehicle airwolf = World.Entities.OfType<Vehicle>().Single();
        Assert.True(airwolf.Model == new Model("airwolf") && airwolf.IsPersistent);
        Assert.True(airwolf.Position == new Vector3(0, 5, 0));
        Assert.True(Saw("Airwolf est apparu devant vous !"));
    }

    [Fact]
    public void SpawnNeedsTheModelInTheImage()
    {
        World.Models.Remove(new Model("airwolf").Hash);
        Press(A, I, R, W, O, L, F);
        Assert.Empty(World.Entities.OfType<Vehicle>());
        Assert.True(Saw("Le modèle 'airwolf' n'existe pas."));
    }

    [Fact]
    public void MenuShowsWhileSeatedAndTracksTheAirwolfEntered()
    {
        SeatedInAirwolf();
        Press(D1);
        Assert.True(Saw("[sous-titre] ~g~1:Invincible ~w~| ~w~2:Mode Attaque"));
        Player.CurrentVehicle = null;
        script.RaiseTick();
        Assert.True(Saw("[sous-titre] (aucun)"));
        // Invincibility, switched on before leaving, is expected on a second Airwolf as soon as
        // the player enters it.
        Vehicle other = World.CreateVehicle(new Model("airwolf"), new Vector3(0, 100, 0));
        Enter(other);
        Assert.True(other.IsInvincible);
    }

    [Fact]
    public void MenuKeysDoNothingWhileTheMenuIsHidden()
    {
        Press(A, I, R, W, O, L, F);
        Vehicle airwolf = World.Entities.OfType<Vehicle>().Single();
        Press(D1);
        // A Lazer is not an Airwolf, so the menu stays hidden and neither press of 1 may act.
        Enter(World.CreateVehicle(VehicleHash.Lazer, airwolf.Position));
        Press(D1);
        Assert.False(airwolf.IsInvincible);
        Assert.False(Saw("Mode god"));
    }

    [Fact]
    public void DoorSoundPlaysOncePerOpeningOfEitherFrontDoor()
    {
        Vehicle airwolf = SeatedInAirwolf();
        // Trace: door 0 stays open for two frames but plays once; shutting and reopening it plays
        // a second time; opening door 1 plays a third, so three in all.
        Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, airwolf, 0, false, true);
        Press();
        Press();
        Assert.Equal(1, Plays("doorOpenSound"));
        Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, airwolf, 0, false);
        Press();
        Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, airwolf, 0, false, true);
        Press();
        Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, airwolf, 1, false, true);
        Press();
        Assert.Equal(3, Plays("doorOpenSound", 3));
    }

    [Fact]
    public void Key1TogglesInvincibility()
    {
        Vehicle airwolf = SeatedInAirwolf();
        Press(D1);
        Assert.True(airwolf.IsInvincible);
        Press(D1);
        Assert.False(airwolf.IsInvincible);
    }

    [Fact]
    public void Key2OpensTheWeaponDoorsThenShutsThem()
    {
        Vehicle airwolf = SeatedInAirwolf();
        Press(D2);
        Assert.True(DoorOpen(airwolf, 2) && DoorOpen(airwolf, 3));
        Assert.NotEqual(0, Plays("weaponSound"));
        Press(D2);
        Assert.False(DoorOpen(airwolf, 2) || DoorOpen(airwolf, 3));
    }

    [Fact]
    public void Key3ClearsTheWantedLevel()
    {
        SeatedInAirwolf();
        Game.Player.WantedLevel = 3;
        Press(D3);
        Assert.Equal(0, Game.Player.WantedLevel);
    }

    [Fact]
    public void ReleasingHBoostsOnlyWhileTurboIsArmed()
    {
        Vehicle airwolf = SeatedInAirwolf();
        Press(H);
        Assert.True(airwolf.Velocity == Vector3.Zero);
        // 4 and H are both handled before a single tick; 400 along the forward vector (0, 1, 0)
        // gives (0, 400, 0).
        Press(D4, H);
        Assert.True(airwolf.Velocity == new Vector3(0, 400, 0));
        Assert.NotEqual(0, Plays("turboSound"));
        Press(H);
        Assert.True(Saw("Boost désactivé"));
    }

    [Fact]
    public void Key5KillsThePedsInCombatAgainstThePlayer()
    {
        SeatedInAirwolf();
        Press(D7);
        Ped pilot = World.Entities.OfType<Vehicle>().Last().Driver;
        // No tick follows, so the pilot has to be killed inside the key handler itself, not on the
        // next frame.
        script.Press(D5);
        Assert.True(pilot.IsDead);
        Assert.False(Player.IsDead);
    }

    [Fact]
    public void AutopilotDrivesToTheWaypointOnlyWhenOneIsSet()
    {
        SeatedInAirwolf();
        Press(D6);
        Assert.Null(Player.Task.Current);
        // With no waypoint, 6 gives no task; once a waypoint is set, a plain frame is expected to
        // start the drive, so autopilot stays armed until it finds one.
        World.Waypoint = new Vector3(100, 200, 0);
        Press();
        Assert.EndsWith("vers (100, 200, 0)", Player.Task.Current);
        Press(D6);
        Assert.Null(Player.Task.Current);
    }

    [Fact]
    public void Key0TogglesNightVision()
    {
        SeatedInAirwolf();
        Press(D0);
        Assert.True(World.NightVision);
        Press(D0);
        Assert.False(World.NightVision);
    }

    [Fact]
    public void KeyQStartsThenStopsTheTheme()
    {
        SeatedInAirwolf();
        Press(Q);
        Assert.True(Saw("canal " + Sound("musicStream") + " : lecture depuis le début"));
        Press(Q);
        Assert.True(Saw("canal " + Sound("musicStream") + " : arrêt"));
    }

    [Fact]
    public void Key7SendsAnEnemyJetAbove()
    {
        SeatedInAirwolf();
        Press(D7);
        Vehicle jet = World.Entities.OfType<Vehicle>().Last();
        // 500 units straight above the Airwolf at (0, 5, 0).
        Assert.True(jet.Model == VehicleHash.Lazer && jet.Position == new Vector3(0, 5, 500));
        Assert.True(jet.Driver.IsInCombatAgainst(Player));
        Assert.True(World.Blips.Single().Color == BlipColor.Red && World.Blips.Single().Name == "Jet Ennemi");
    }

    [Fact]
    public void Key8SendsAnEnemyHelicopterOrSaysItFailed()
    {
        SeatedInAirwolf();
        Press(D8);
        Vehicle heli = World.Entities.OfType<Vehicle>().Last();
        Assert.True(heli.Model == VehicleHash.Buzzard2 && heli.IsPersistent && heli.Position == new Vector3(0, 5, 100));
        Assert.True(heli.Driver.IsInCombatAgainst(Player));
        Assert.True(World.Blips.Single().Color == BlipColor.Red && World.Blips.Single().Name == "Pilote Ennemi");
        // With Buzzard2 gone from the image, CreateVehicle returns null, which takes the script's
        // failure path.
        World.Models.Remove((int)VehicleHash.Buzzard2);
        Press(D8);
        Assert.True(Saw("Erreur lors de la création de l'hélicoptère."));
    }

    [Fact]
    public void Key9RemovesEveryEnemy()
    {
        Vehicle airwolf = SeatedInAirwolf();
        // All three keys are handled before one tick, so the removal sees both enemies.
        Press(D7, D8, D9);
        Assert.Equal(new[] { airwolf }, World.Entities.OfType<Vehicle>());
        Assert.Empty(World.Blips);
        Assert.True(Saw("Tous les ennemis ont été supprimés."));
    }

    [Fact]
    public void CleanUpRemovesDeadPilotsAndVanishedEnemies()
    {
        SeatedInAirwolf();
        Press(D8);
        Vehicle heli = World.Entities.OfType<Vehicle>().Last();
        heli.Delete();
        Press();
        Thread.Sleep(2000);
        Press();
        Assert.Empty(World.Blips);
        // The vanished helicopter is dropped from both lists, so the next enemy's blip is still its own.
        Press(D7);
        Ped pilot = World.Entities.OfType<Vehicle>().Last().Driver;
        // The killed pilot is expected to be deleted, not only left dead, and its blip removed
        // with it.
        Press(D5);
        Assert.False(pilot.Exists());
        Assert.Empty(World.Blips);
    }
}

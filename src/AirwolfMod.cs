/*
 * Adds a custom vehicle model to the game, with a key-driven menu, sound effects and enemy
 * aircraft to fight. Typing a letter sequence spawns the vehicle. Each tick then works out whether
 * the player is seated in it, shows the menu, plays door and weapon sounds when states change, and
 * applies turbo and autopilot. It also prunes enemy entries. Key handlers only flip flags that the
 * tick reads, so most effects take hold on the next tick. Sounds are embedded resources copied to
 * temporary files and played through BASS. Enemy vehicles and their blips sit in two index-aligned
 * lists that are added to and removed from together.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using GTA;
using GTA.Math;
using GTA.Native;
using Un4seen.Bass;
using System.Threading.Tasks;

public class AirwolfMod : Script
{
    /// <summary>
    /// Last vehicle of the airwolf model that was spawned or entered; while it is null the tick
    /// skips all vehicle effects.
    /// </summary>
    private Vehicle airwolf;
    private int doorOpenSound;
    private int buttonSound;
    private int weaponSound;
    private int turboSound;
    private int musicStream;
    private bool godMode = false;
    /// <summary>
    /// Turbo has two stages: key 4 arms it, then releasing H toggles turboActive, and the tick
    /// pushes the vehicle only when both are true.
    /// </summary>
    private bool turboArmed = false;
    private bool turboActive = false;
    /// <summary>
    /// Speed magnitude saved when the boost starts, restored along the current heading when it
    /// stops.
    /// </summary>
    private float speedBeforeTurbo;
    private bool autoPilotActive = false;
    private bool attackModeActive = false;
    private bool menuVisible = false;
    private bool frontLeftDoorOpen = false;
    private bool frontRightDoorOpen = false;
    /// <summary>
    /// Set once the turbo sound has played for the current activation, and cleared in any tick
    /// where turbo is off, so each activation plays it once.
    /// </summary>
    private bool turboSoundPlayed = false;
    /// <summary>
    /// Also marks that doors 2 and 3 were opened for attack mode, so the tick shuts them exactly
    /// once when attack mode ends.
    /// </summary>
    private bool weaponSoundPlayed = false;
    private bool nightVisionActive = false;
    /// <summary>
    /// Count of airwolfSequence keys typed in order so far; reaching seven spawns the vehicle.
    /// </summary>
    private int inputIndex = 0;
    private readonly Keys[] airwolfSequence = new[] { Keys.A, Keys.I, Keys.R, Keys.W, Keys.O, Keys.L, Keys.F };

    /// <summary>
    /// Entry i here and entry i in enemyBlips belong to the same enemy; CleanUpDestroyedEnemies
    /// reads both lists with one index.
    /// </summary>
    private List<Vehicle> enemyVehicles = new List<Vehicle>();
    private List<Blip> enemyBlips = new List<Blip>();
    /// <summary>
    /// Game time at which a tracked vehicle was first seen missing, used to delay dropping its
    /// entries.
    /// </summary>
    private Dictionary<Vehicle, int> enemyVanishTimes = new Dictionary<Vehicle, int>();
    private List<string> tempFiles = new List<string>();
    private bool isMusicPlaying = false;

    public AirwolfMod()
    {
        Tick += OnTick;
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        Aborted += OnAborted;

        // Initialiser BASS
        if (!Bass.BASS_Init(-1, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
        {
            // When BASS fails to start, the sound handles stay 0, and PlaySound skips a 0 handle.
            UI.Notify("Erreur : Impossible d'initialiser BASS");
        }
        else
        {
            doorOpenSound = LoadSound("airwolf.Audio.doorOpenSound.wav");
            buttonSound = LoadSound("airwolf.Audio.buttonSound.wav");
            weaponSound = LoadSound("airwolf.Audio.weaponSound.wav");
            turboSound = LoadSound("airwolf.Audio.turboSound.wav");
            musicStream = LoadSound("airwolf.Audio.mainThemeSound.wav");
        }
    }

    /// <summary>
    /// BASS_StreamCreateFile is given a path here, so the embedded resource is first copied to a
    /// fresh temporary file. Returns the stream handle, or 0 when the resource is missing or BASS
    /// rejects the data.
    /// </summary>
    private int LoadSound(string resourceName)
    {
        Stream soundStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        if (soundStream == null)
        {
            UI.Notify("Erreur : Fichier audio introuvable " + resourceName);
            return 0;
        }

        string tempFile = Path.GetTempFileName();
        // The path is recorded before BASS opens it, so the file is deleted on abort even if the
        // stream fails.
        tempFiles.Add(tempFile);
        // Both streams are closed before BASS opens the file, so every byte is on disk first.
        using (soundStream)
        using (FileStream fileStream = File.Create(tempFile))
        {
            soundStream.CopyTo(fileStream);
        }

        int soundHandle = Bass.BASS_StreamCreateFile(tempFile, 0, 0, BASSFlag.BASS_DEFAULT);
        if (soundHandle == 0)
        {
            UI.Notify("Erreur : Impossible de charger le son " + resourceName);
        }
        return soundHandle;
    }

    private void OnAborted(object sender, EventArgs e)
    {
        // Freeing BASS closes the streams, so the temporary files can go and a reloaded script can
        // initialise BASS again.
        Bass.BASS_Free();
        foreach (string tempFile in tempFiles)
        {
            File.Delete(tempFile);
        }
    }

    /// <summary>
    /// Order matters: menu visibility is judged from the stored vehicle before that reference is
    /// refreshed from the current vehicle. Vehicle effects, autopilot, the turbo reset and enemy
    /// cleanup follow.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        // Affichage du menu lorsque le joueur est proche de l'Airwolf ou dedans
        if (airwolf != null && Game.Player.Character.IsInRangeOf(airwolf.Position, 10.0f))
        {
            // The menu shows only within 10 units of the stored vehicle and while seated in a
            // vehicle of the same model; standing beside it on foot hides it.
            menuVisible = Game.Player.Character.IsInVehicle() && Game.Player.Character.CurrentVehicle.Model == new Model("airwolf");
        }
        else
        {
            menuVisible = false;
        }

        if (Game.Player.Character.IsInVehicle() && Game.Player.Character.CurrentVehicle.Model == new Model("airwolf"))
        {
            // Entering any vehicle of this model adopts it, not only one created by SpawnAirwolf.
            airwolf = Game.Player.Character.CurrentVehicle;
        }

        if (menuVisible && Game.Player.Character.IsInVehicle())
        {
            // The subtitle lasts 500 ms and is redrawn every tick, so it fades soon after the menu
            // stops being visible.
            DisplayCompactMenu();
        }

        if (airwolf != null)
        {
            // Reapplied every tick, so a toggle or a newly adopted vehicle picks up the current
            // godMode.
            airwolf.IsInvincible = godMode;

            // Gestion des sons de porte
            if (Function.Call<bool>(Hash.IS_VEHICLE_DOOR_FULLY_OPEN, airwolf, 0) && !frontLeftDoorOpen)
            {
                // Edge detection: the sound plays on the tick a door becomes fully open. The flag
                // clears once the door is no longer fully open, so the next opening plays again.
                PlaySound(doorOpenSound);
                frontLeftDoorOpen = true;
            }
            else if (!Function.Call<bool>(Hash.IS_VEHICLE_DOOR_FULLY_OPEN, airwolf, 0) && frontLeftDoorOpen)
            {
                frontLeftDoorOpen = false;
            }

            if (Function.Call<bool>(Hash.IS_VEHICLE_DOOR_FULLY_OPEN, airwolf, 1) && !frontRightDoorOpen)
            {
                PlaySound(doorOpenSound);
                frontRightDoorOpen = true;
            }
            else if (!Function.Call<bool>(Hash.IS_VEHICLE_DOOR_FULLY_OPEN, airwolf, 1) && frontRightDoorOpen)
            {
                frontRightDoorOpen = false;
            }

            // Son du turbo
            if (turboActive && turboArmed && !turboSoundPlayed)
            {
                // Applies the same 400-unit boost along the nose as OnKeyUp and plays the sound
                // once per activation.
                airwolf.Velocity = airwolf.ForwardVector * 400f;
                PlaySound(turboSound);
                turboSoundPlayed = true;
            }

            if (attackModeActive && !weaponSoundPlayed)
            {
                // Doors 3 and 2 open and the weapon sound plays once when attack mode turns on;
                // the else branch shuts the same doors once when it turns off.
                Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, airwolf, 3, false, false);
                Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, airwolf, 2, false, false);
                PlaySound(weaponSound);
                weaponSoundPlayed = true;
            }
            else if (!attackModeActive && weaponSoundPlayed)
            {
                Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, airwolf, 3, false);
                Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, airwolf, 2, false);
                weaponSoundPlayed = false;
            }
        }

        if (autoPilotActive && airwolf != null)
        {
            Vector3 destination = World.GetWaypointPosition();
            // Vector3.Zero is treated as no waypoint, and then no task is issued.
            if (destination != Vector3.Zero)
            {
                // Reissued every tick while autopilot is on and a waypoint exists, with the player
                // as driver and a speed argument of 150.
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                    Game.Player.Character.Handle,
                    airwolf.Handle,
                    destination.X, destination.Y, destination.Z,
                    150f,
                    1,
                    airwolf.Model.Hash,
                    262144,
                    10.0f,
                    true);
            }
        }


        if (!turboActive)
        {
            // Cleared here so the next turbo activation plays its sound again.
            turboSoundPlayed = false;
        }

        CleanUpDestroyedEnemies();
    }

    /// <summary>
    /// Every key first feeds the spawn sequence, then is checked against the menu keys, which act
    /// only while the menu is visible.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Gestion de la séquence pour créer Airwolf
        if (e.KeyCode == airwolfSequence[inputIndex])
        {
            inputIndex++;
            if (inputIndex == airwolfSequence.Length)
            {
                SpawnAirwolf();
                inputIndex = 0;
            }
        }
        else
        {
            inputIndex = e.KeyCode == airwolfSequence[0] ? 1 : 0;
        }

        // Gestion des options de menu via touches 1-9, 0, Q
        if (e.KeyCode == Keys.D1 && menuVisible)
        {
            godMode = !godMode;
            UI.Notify(godMode ? "Mode god activé" : "Mode god désactivé");
            PlaySound(buttonSound);
        }

        if (e.KeyCode == Keys.D2 && menuVisible)
        {
            attackModeActive = !attackModeActive;
            UI.Notify(attackModeActive ? "Mode attaque activé" : "Mode attaque désactivé");
            PlaySound(weaponSound);
        }

        if (e.KeyCode == Keys.D3 && menuVisible)
        {
            Game.Player.WantedLevel = 0;
            UI.Notify("Niveau de recherche supprimé.");
            PlaySound(buttonSound);
        }

        if (e.KeyCode == Keys.D4 && menuVisible)
        {
            turboArmed = !turboArmed;
            UI.Notify(turboArmed ? "Turbo armé - Maintenez H pour booster" : "Turbo désarmé");
            PlaySound(buttonSound);
        }

        if (e.KeyCode == Keys.D5 && menuVisible)
        {
            // GetAllPeds covers all loaded peds, so no distance limit applies.
            foreach (var ped in World.GetAllPeds())
            {
                if (ped.IsInCombatAgainst(Game.Player.Character))
                {
                    ped.Kill();
                }
            }
            UI.Notify("Tous les ennemis à proximité ont été éliminés.");
            PlaySound(buttonSound);
        }

        if (e.KeyCode == Keys.D6 && menuVisible)
        {
            autoPilotActive = !autoPilotActive;
            if (!autoPilotActive && airwolf != null)
            {
                // Clears the player's tasks so the drive task issued each tick stops steering.
                Game.Player.Character.Task.ClearAll();
            }
            UI.Notify(autoPilotActive ? "Auto-pilote activé" : "Auto-pilote désactivé");
            PlaySound(buttonSound);
        }

        if (e.KeyCode == Keys.D0 && menuVisible)
        {
            nightVisionActive = !nightVisionActive;
            Function.Call(Hash.SET_NIGHTVISION, nightVisionActive);
            UI.Notify(nightVisionActive ? "Vision nocturne activée" : "Vision nocturne désactivée");
            PlaySound(buttonSound);
        }

        if (e.KeyCode == Keys.Q && menuVisible)
        {
            if (!isMusicPlaying)
            {
                // Restart true plays the theme from its start each time; isMusicPlaying follows
                // only these key presses.
                Bass.BASS_ChannelPlay(musicStream, true);
                isMusicPlaying = true;
                UI.Notify("Musique activée");
            }
            else
            {
                Bass.BASS_ChannelStop(musicStream);
                isMusicPlaying = false;
                UI.Notify("Musique arrêtée");
            }
        }

        if (e.KeyCode == Keys.D7 && menuVisible)
        {
            SpawnEnemyJet();
            PlaySound(buttonSound);
        }

        if (e.KeyCode == Keys.D8 && menuVisible)
        {
            SpawnEnemyHelicopter();
            PlaySound(buttonSound);
        }

        if (e.KeyCode == Keys.D9 && menuVisible)
        {
            RemoveAllEnemies();
            UI.Notify("Tous les ennemis ont été supprimés.");
            PlaySound(buttonSound);
        }
    }

    /// <summary>
    /// Activation saves the speed and sets velocity to 400 along the nose. Deactivation keeps the
    /// current direction and rescales it, so a speed of 30 before the boost gives 30 along the
    /// heading the vehicle has at that moment.
    /// </summary>
    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.H && turboArmed)
        {
            turboActive = !turboActive;
            if (turboActive)
            {
                speedBeforeTurbo = airwolf.Speed;
                airwolf.Velocity = airwolf.ForwardVector * 400f;
                PlaySound(turboSound);
                turboSoundPlayed = true;
            }
            else
            {
                airwolf.Velocity = airwolf.Velocity.Normalized * speedBeforeTurbo;
            }
            UI.Notify(turboActive ? "Boost activé" : "Boost désactivé");
        }
    }

    /// <summary>
    /// Playback is started on a thread-pool task. Restart true rewinds the channel, so quick
    /// repeats replay the sound from its start rather than layering it.
    /// </summary>
    private void PlaySound(int soundHandle)
    {
        if (soundHandle == 0) return;

        Task.Run(() =>
        {
            try
            {
                Bass.BASS_ChannelPlay(soundHandle, true);
            }
            catch (Exception ex)
            {
                UI.Notify("Erreur de lecture audio: " + ex.Message);
            }
        });
    }

    private void DisplayCompactMenu()
    {
        // Affichage du menu dans une vue compacte
        string godModeDisplay = godMode ? "~g~1:Invincible" : "~w~1:Invincible";
        // ~g~ shows an active toggle in green and ~w~ an inactive one in white; the stateless
        // actions 3, 5, 7, 8 and 9 are always white.
        string attackModeDisplay = attackModeActive ? "~g~2:Mode Attaque" : "~w~2:Mode Attaque";
        string turboDisplay = turboArmed ? "~g~4:Turbo" : "~w~4:Turbo";
        string autoPilotDisplay = autoPilotActive ? "~g~6:Auto-pilote" : "~w~6:Auto-pilote";
        string nightVisionDisplay = nightVisionActive ? "~g~0:Vision Nocturne" : "~w~0:Vision Nocturne";
        string musicDisplay = isMusicPlaying ? "~g~Q:Musique On" : "~w~Q:Musique Off";

        string menuText = $"{godModeDisplay} ~w~| {attackModeDisplay} | ~w~3:Police Off | {turboDisplay} | ~w~5:Élimination | {autoPilotDisplay} | ~w~7:Jet | ~w~8:Hélico | ~w~9:Nettoyage Ennemis | {nightVisionDisplay} | {musicDisplay}";
        UI.ShowSubtitle(menuText, 500);
    }

    /// <summary>
    /// Returns early if the model is not in the game files. Script.Wait polls every 100 ms until
    /// the model loads, pausing this script meanwhile. The vehicle appears 5 units ahead of the
    /// player, and the model is released whether or not creation worked.
    /// </summary>
    private void SpawnAirwolf()
    {
        Model airwolfModel = new Model("airwolf");

        if (!airwolfModel.IsInCdImage || !airwolfModel.IsValid)
        {
            UI.Notify("Le modèle 'airwolf' n'existe pas.");
            return;
        }

        airwolfModel.Request();

        while (!airwolfModel.IsLoaded)
            Script.Wait(100);

        Vector3 spawnPosition = Game.Player.Character.Position + Game.Player.Character.ForwardVector * 5f;
        // Replaces the stored reference, so the effects follow the latest spawn.
        airwolf = World.CreateVehicle(airwolfModel, spawnPosition);

        if (airwolf != null)
        {
            airwolf.PlaceOnGround();
            // Persistent so the game does not despawn it once the player leaves.
            airwolf.IsPersistent = true;
            UI.Notify("Airwolf est apparu devant vous !");
        }
        else
        {
            UI.Notify("Erreur lors de la création du véhicule.");
        }

        airwolfModel.MarkAsNoLongerNeeded();
    }

    /// <summary>
    /// The jet appears 500 units above the player, with a pilot tasked to attack the player. The
    /// blip belongs to the pilot and is appended together with the jet to keep both lists aligned.
    /// </summary>
    private void SpawnEnemyJet()
    {
        Vector3 spawnPos = Game.Player.Character.Position + new Vector3(0, 0, 500);
        Vehicle enemyJet = World.CreateVehicle(VehicleHash.Lazer, spawnPos);
        Ped enemyPilot = enemyJet.CreatePedOnSeat(VehicleSeat.Driver, PedHash.Pilot01SMM);

        // Commande d'attaque pour l'IA du jet ennemi
        Function.Call(Hash.TASK_PLANE_MISSION, enemyPilot.Handle, enemyJet.Handle, 0, Game.Player.Character.Handle, 0.0, 0.0, 0.0, 6, 100.0f, 0.0f, 50.0f, 100, 50.0f);

        Blip enemyBlip = enemyPilot.AddBlip();
        enemyBlip.Color = BlipColor.Red;
        enemyBlip.Name = "Jet Ennemi";
        enemyBlips.Add(enemyBlip);

        enemyVehicles.Add(enemyJet);
        UI.Notify("Jet ennemi apparu.");
    }

    /// <summary>
    /// The helicopter appears 100 units above the player. On any failure it returns before touching
    /// either list, deleting the helicopter if no pilot could be made. BlockPermanentEvents keeps
    /// ambient events from overriding the attack task.
    /// </summary>
    private void SpawnEnemyHelicopter()
    {
        Vector3 spawnPos = Game.Player.Character.Position + new Vector3(0, 0, 100);
        Vehicle enemyHeli = World.CreateVehicle(VehicleHash.Buzzard2, spawnPos);

        if (enemyHeli == null)
        {
            UI.Notify("Erreur lors de la création de l'hélicoptère.");
            return;
        }

        Ped enemyPilot = enemyHeli.CreatePedOnSeat(VehicleSeat.Driver, PedHash.Pilot01SMM);

        if (enemyPilot == null)
        {
            UI.Notify("Erreur lors de la création du pilote.");
            enemyHeli.Delete();
            return;
        }

        enemyPilot.BlockPermanentEvents = true;
        enemyHeli.IsPersistent = true;

        // Commande d'attaque pour l'IA de l'hélicoptère ennemi
        Function.Call(Hash.TASK_HELI_MISSION, enemyPilot.Handle, enemyHeli.Handle, 0, Game.Player.Character.Handle, 0.0, 0.0, 0.0, 23, 100.0f, 10.0f, -1.0f, 0, -1, -1, 32);

        Blip enemyBlip = enemyPilot.AddBlip();
        enemyBlip.Color = BlipColor.Red;
        enemyBlip.Name = "Pilote Ennemi";
        enemyBlips.Add(enemyBlip);

        enemyVehicles.Add(enemyHeli);
        UI.Notify("Hélicoptère ennemi apparu.");
    }

    /// <summary>
    /// Walks backwards so RemoveAt never shifts entries still to be visited. A vehicle first seen
    /// missing at 10000 is still kept at 11500 and dropped at 12000. A dead pilot loses only its
    /// blip and body; its entries stay until the vehicle itself is gone.
    /// </summary>
    private void CleanUpDestroyedEnemies()
    {
        // Nettoyage des véhicules ennemis détruits
        for (int i = enemyVehicles.Count - 1; i >= 0; i--)
        {
            var enemyVehicle = enemyVehicles[i];
            var enemyBlip = enemyBlips[i];
            var enemyPilot = enemyVehicle.Driver;

            if (!enemyVehicle.Exists())
            {
                // The two seconds are counted in game time across ticks, so the script goes on meanwhile.
                if (!enemyVanishTimes.ContainsKey(enemyVehicle)) enemyVanishTimes[enemyVehicle] = Game.GameTime;
                if (Game.GameTime - enemyVanishTimes[enemyVehicle] < 2000) continue;
                enemyVanishTimes.Remove(enemyVehicle);

                // The blip may already have gone in the dead-pilot branch on an earlier tick,
                // hence the Exists check.
                if (enemyBlip != null && enemyBlip.Exists())
                {
                    enemyBlip.Remove();
                }

                enemyVehicles.RemoveAt(i);
                enemyBlips.RemoveAt(i);
                continue;
            }

            if (enemyPilot != null && enemyPilot.IsDead)
            {
                if (enemyBlip != null && enemyBlip.Exists())
                {
                    enemyBlip.Remove();
                }

                if (enemyPilot.Exists())
                {
                    enemyPilot.Delete();
                }
            }
        }
    }

    /// <summary>
    /// Deletes each tracked vehicle still in the world, then removes their blips, clearing both
    /// lists so indices stay matched.
    /// </summary>
    private void RemoveAllEnemies()
    {

        // Suppression de tous les véhicules ennemis
        foreach (var enemyVehicle in enemyVehicles)
        {
            if (enemyVehicle.Exists())
            {
                enemyVehicle.Delete();
            }
        }
        enemyVehicles.Clear();

        // Suppression de tous les blips associés aux ennemis
        foreach (var enemyBlip in enemyBlips)
        {
            if (enemyBlip.Exists())
            {
                enemyBlip.Remove();
            }
        }
        enemyBlips.Clear(); 
    }
}

// Stand-in for the game's script host API (GTA, GTA.Math, GTA.Native): not the game, only a small world in
// memory holding what AirwolfMod reads and changes. Nothing is drawn or flown; each thing a player would see
// is written as one line to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;

        /// <summary>
        /// Blocks the calling thread for the whole time, unlike the script host, whose Wait pauses
        /// only the script while the game's frames go on.
        /// </summary>
        public static void Wait(int ms)
        {
            Thread.Sleep(ms);
        }

        // Host side: one frame. A subtitle lasts the frame that draws it, and is shown when it changes.
        public void RaiseTick()
        {
            string shown = UI.Subtitle;
            UI.Subtitle = null;
            Tick?.Invoke(this, EventArgs.Empty);
            if (UI.Subtitle != shown)
                World.Log("[sous-titre] " + (UI.Subtitle ?? "(aucun)"));
        }

        // Host side: the script unloaded, on a reload or as the game closes.
        public void Abort()
        {
            Aborted?.Invoke(this, EventArgs.Empty);
        }

        // Host side: a key pressed and released.
        public void Press(Keys key)
        {
            KeyDown?.Invoke(this, new KeyEventArgs(key));
            KeyUp?.Invoke(this, new KeyEventArgs(key));
        }
    }

    public static class UI
    {
        internal static string Subtitle;

        public static void Notify(string message)
        {
            World.Log("[notification] " + message);
        }

        /// <summary>
        /// The duration is ignored here: the subtitle lasts only until the next RaiseTick clears
        /// it, whereas in the game it stays on screen for duration milliseconds.
        /// </summary>
        public static void ShowSubtitle(string message, int duration)
        {
            Subtitle = message;
        }
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();
        // The game's clock in milliseconds; here it runs in real time.
        public static int GameTime => Environment.TickCount;
    }

    public class Player
    {
        private int wantedLevel;

        public Ped Character { get; internal set; }

        public int WantedLevel
        {
            get { return wantedLevel; }
            set
            {
                if (value != wantedLevel)
                    World.Log("[police] niveau de recherche " + value);
                wantedLevel = value;
            }
        }
    }

    public static class World
    {
        public static readonly List<Entity> Entities = new List<Entity>();
        public static readonly List<Blip> Blips = new List<Blip>();
        // The models in the game's image, by hash; add-on models are added by the host.
        public static readonly HashSet<int> Models = new HashSet<int>();
        internal static readonly HashSet<int> Loaded = new HashSet<int>();
        public static Vector3 Waypoint;
        public static bool NightVision;

        static World()
        {
            Reset();
        }

        // Host side: a new world, the player on foot at the origin, only the game's own models in the image.
        public static void Reset()
        {
            Entities.Clear();
            Blips.Clear();
            Loaded.Clear();
            Models.Clear();
            Models.UnionWith(new[] { (int)VehicleHash.Lazer, (int)VehicleHash.Buzzard2, (int)PedHash.Pilot01SMM });
            Waypoint = Vector3.Zero;
            NightVision = false;
            Game.Player.WantedLevel = 0;
            Game.Player.Character = new Ped(new Model("player_zero"), Vector3.Zero);
        }

        public static Vehicle CreateVehicle(Model model, Vector3 position)
        {
            return model.IsInCdImage ? new Vehicle(model, position) : null;
        }

        public static Vector3 GetWaypointPosition()
        {
            return Waypoint;
        }

        public static Ped[] GetAllPeds()
        {
            return Entities.OfType<Ped>().ToArray();
        }

        internal static void Log(string line)
        {
            Console.WriteLine(line);
        }
    }

    public struct Model
    {
        internal readonly string Name;

        public Model(string name) : this(Joaat(name), name)
        {
        }

        private Model(int hash, string name)
        {
            Hash = hash;
            Name = name;
        }

        public int Hash { get; }
        public bool IsInCdImage => World.Models.Contains(Hash);
        public bool IsValid => IsInCdImage;
        public bool IsLoaded => World.Loaded.Contains(Hash);

        /// <summary>
        /// Loads at once, while the game loads models asynchronously, so there IsLoaded can stay
        /// false for some frames after Request.
        /// </summary>
        public void Request()
        {
            if (IsInCdImage)
                World.Loaded.Add(Hash);
        }

        public void MarkAsNoLongerNeeded()
        {
            World.Loaded.Remove(Hash);
        }

        public static implicit operator Model(VehicleHash hash) => new Model((int)hash, hash.ToString());
        public static implicit operator Model(PedHash hash) => new Model((int)hash, hash.ToString());
        public static bool operator ==(Model left, Model right) => left.Hash == right.Hash;
        public static bool operator !=(Model left, Model right) => left.Hash != right.Hash;

        // The game's hash of a model name: Jenkins one-at-a-time over the lower-case name.
        private static int Joaat(string name)
        {
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return (int)hash;
        }
    }

    public abstract class Entity
    {
        private static int lastHandle;
        private bool invincible;
        private Vector3 velocity;

        protected Entity(Model model, Vector3 position)
        {
            Handle = ++lastHandle;
            Model = model;
            Position = position;
            World.Entities.Add(this);
            World.Log(this + " créé en " + position);
        }

        public int Handle { get; }
        public Model Model { get; }
        public Vector3 Position { get; set; }
        // Nothing turns in this world: everything faces +Y.
        public Vector3 ForwardVector => new Vector3(0, 1, 0);
        public bool IsPersistent { get; set; }

        public bool IsInvincible
        {
            get { return invincible; }
            set
            {
                if (value != invincible)
                    World.Log(this + (value ? " invincible" : " vulnérable"));
                invincible = value;
            }
        }

        public Vector3 Velocity
        {
            get { return velocity; }
            set
            {
                velocity = value;
                World.Log(this + " vitesse " + value);
            }
        }

        public bool IsInRangeOf(Vector3 position, float range) => Position.DistanceTo(position) <= range;

        public bool Exists() => World.Entities.Contains(this);

        public void Delete()
        {
            if (World.Entities.Remove(this))
                World.Log(this + " supprimé");
        }

        public Blip AddBlip() => new Blip(this);

        public override string ToString() => GetType().Name + " " + Model.Name + " #" + Handle;
    }

    public class Ped : Entity
    {
        public Ped(Model model, Vector3 position) : base(model, position)
        {
            Task = new Tasks(this);
        }

        public Vehicle CurrentVehicle { get; set; }
        public bool IsDead { get; private set; }
        public bool BlockPermanentEvents { get; set; }
        public Tasks Task { get; }

        public bool IsInVehicle() => CurrentVehicle != null;

        public bool IsInCombatAgainst(Ped target) => !IsDead && Task.Target == target;

        public void Kill()
        {
            IsDead = true;
            World.Log(this + " tué");
        }
    }

    public class Tasks
    {
        private readonly Ped ped;

        internal Tasks(Ped ped)
        {
            this.ped = ped;
        }

        public string Current { get; private set; }
        public Ped Target { get; private set; }

        internal void Give(string task, Ped target)
        {
            if (task != Current)
                World.Log(ped + " : " + (task ?? "aucune tâche"));
            Current = task;
            Target = target;
        }

        public void ClearAll()
        {
            Give(null, null);
        }
    }

    public enum VehicleSeat
    {
        Driver = -1
    }

    public class Vehicle : Entity
    {
        internal readonly HashSet<int> OpenDoors = new HashSet<int>();

        public Vehicle(Model model, Vector3 position) : base(model, position)
        {
        }

        public float Speed => Velocity.Length();
        public Ped Driver => World.Entities.OfType<Ped>().FirstOrDefault(ped => ped.CurrentVehicle == this);

        // The ground is flat, at height 0.
        public void PlaceOnGround()
        {
            Position = new Vector3(Position.X, Position.Y, 0);
        }

        public Ped CreatePedOnSeat(VehicleSeat seat, Model model) => new Ped(model, Position) { CurrentVehicle = this };
    }

    public enum BlipColor
    {
        White,
        Red
    }

    public class Blip
    {
        private readonly Entity entity;
        private string name;

        internal Blip(Entity entity)
        {
            this.entity = entity;
            World.Blips.Add(this);
        }

        public BlipColor Color { get; set; }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                World.Log($"[blip] {Color} \"{value}\" sur {entity}");
            }
        }

        public bool Exists() => World.Blips.Contains(this);

        public void Remove()
        {
            if (World.Blips.Remove(this))
                World.Log($"[blip] \"{name}\" retiré");
        }
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3();
        public Vector3 Normalized => this * (1 / Length());

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        public float DistanceTo(Vector3 other) => new Vector3(X - other.X, Y - other.Y, Z - other.Z).Length();

        public static Vector3 operator +(Vector3 left, Vector3 right) => new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        public static Vector3 operator *(Vector3 vector, float scale) => new Vector3(vector.X * scale, vector.Y * scale, vector.Z * scale);
        public static bool operator ==(Vector3 left, Vector3 right) => left.X == right.X && left.Y == right.Y && left.Z == right.Z;
        public static bool operator !=(Vector3 left, Vector3 right) => !(left == right);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}

namespace GTA.Native
{
    public enum Hash
    {
        IS_VEHICLE_DOOR_FULLY_OPEN,
        SET_VEHICLE_DOOR_OPEN,
        SET_VEHICLE_DOOR_SHUT,
        SET_NIGHTVISION,
        TASK_VEHICLE_DRIVE_TO_COORD,
        TASK_PLANE_MISSION,
        TASK_HELI_MISSION
    }

    // Values are the game's hashes of the model names (lazer, buzzard2, s_m_m_pilot_01).
    public enum VehicleHash
    {
        Lazer = -1281684762,
        Buzzard2 = 745926877
    }

    public enum PedHash
    {
        Pilot01SMM = -413447396
    }

    public class InputArgument
    {
        internal readonly object Value;

        private InputArgument(object value)
        {
            Value = value;
        }

        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(double value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value);
    }

    // The natives AirwolfMod calls, each acting on the world. Entities come as themselves or by handle.
    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Call<object>(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object[] a = arguments.Select(argument => argument.Value).ToArray();
            switch (hash)
            {
                case Hash.IS_VEHICLE_DOOR_FULLY_OPEN:
                    return (T)(object)((Vehicle)a[0]).OpenDoors.Contains((int)a[1]);
                // The loose and instant arguments are ignored, so the door counts as fully open at
                // once; in the game a door opened without the instant flag swings open over
                // several frames.
                case Hash.SET_VEHICLE_DOOR_OPEN:
                    if (((Vehicle)a[0]).OpenDoors.Add((int)a[1]))
                        World.Log(a[0] + " porte " + a[1] + " ouverte");
                    break;
                case Hash.SET_VEHICLE_DOOR_SHUT:
                    if (((Vehicle)a[0]).OpenDoors.Remove((int)a[1]))
                        World.Log(a[0] + " porte " + a[1] + " fermée");
                    break;
                case Hash.SET_NIGHTVISION:
                    if (World.NightVision != (bool)a[0])
                        World.Log("[vision nocturne] " + ((bool)a[0] ? "activée" : "désactivée"));
                    World.NightVision = (bool)a[0];
                    break;
                // Of the native's arguments, only the ped, the vehicle and the coordinates are
                // read; the speed and driving options that follow them are ignored.
                case Hash.TASK_VEHICLE_DRIVE_TO_COORD:
                    ((Ped)ByHandle(a[0])).Task.Give($"conduit {ByHandle(a[1])} vers ({a[2]}, {a[3]}, {a[4]})", null);
                    break;
                default:
                    // TASK_PLANE_MISSION and TASK_HELI_MISSION: the pilot attacks the ped given by handle.
                    Ped target = (Ped)ByHandle(a[3]);
                    ((Ped)ByHandle(a[0])).Task.Give("attaque " + target, target);
                    break;
            }
            return default(T);
        }

        private static Entity ByHandle(object handle) => World.Entities.Find(entity => entity.Handle == (int)handle);
    }
}

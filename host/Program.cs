// Stand-in for the game's script host: registers the add-on models named as arguments, creates AirwolfMod,
// and hands it the player's keys and the frames, read line by line from standard input.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

static class Program
{
    static void Main(string[] args)
    {
        foreach (string name in args)
            World.Models.Add(new Model(name).Hash);
        AirwolfMod script = new AirwolfMod();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Ped player = Game.Player.Character;
            float[] numbers = words.Skip(1).Select(word => float.TryParse(word, out float number) ? number : float.NaN).ToArray();
            if (words.Length == 1 && words[0] == "vehicle")
            {
                // Into the nearest vehicle within 10 units as its driver, or out of the one he sits in.
                Vehicle vehicle = World.Entities.OfType<Vehicle>().Where(v => v.IsInRangeOf(player.Position, 10))
                    .OrderBy(v => v.Position.DistanceTo(player.Position)).FirstOrDefault();
                if (player.IsInVehicle())
                    player.CurrentVehicle = null;
                else if (vehicle != null)
                {
                    player.CurrentVehicle = vehicle;
                    player.Position = vehicle.Position;
                }
                Console.WriteLine("[joueur] " + (player.IsInVehicle() ? "dans " + player.CurrentVehicle : "à pied"));
            }
            else if (words.Length == 2 && words[0] == "door" && player.IsInVehicle() && numbers[0] % 1 == 0)
            {
                Vehicle vehicle = player.CurrentVehicle;
                int door = (int)numbers[0];
                if (Function.Call<bool>(Hash.IS_VEHICLE_DOOR_FULLY_OPEN, vehicle, door))
                    Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, vehicle, door, false);
                else
                    Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, vehicle, door, false, true);
            }
            else if (words.Length == 4 && words[0] == "waypoint" && !numbers.Any(float.IsNaN))
                World.Waypoint = new Vector3(numbers[0], numbers[1], numbers[2]);
            else if (words.Length == 2 && words[0] == "wanted" && numbers[0] % 1 == 0)
                Game.Player.WantedLevel = (int)numbers[0];
            else if (line == "reload")
            {
                script.Abort();
                script = new AirwolfMod();
            }
            else if (words.All(word => char.IsLetter(word[0]) && Enum.TryParse(word, true, out Keys _)))
            {
                foreach (string word in words)
                    script.Press((Keys)Enum.Parse(typeof(Keys), word, true));
            }
            else
            {
                Console.WriteLine("Commande inconnue : " + line);
                continue;
            }
            script.RaiseTick();
        }
        // Lets the sounds still queued on the thread pool start before the game closes.
        Thread.Sleep(500);
        script.Abort();
    }
}

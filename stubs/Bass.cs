// Stand-in for Bass.Net: a small working replacement. Streams are read from WAV files and keep their state;
// the sound device is what is stood in, so nothing is played aloud: each play and stop is written to
// standard output instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Un4seen.Bass
{
    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT
    }

    public enum BASSFlag
    {
        BASS_DEFAULT
    }

    public static class Bass
    {
        private static bool initialised;
        // Each channel by handle, and whether it is playing.
        private static readonly Dictionary<int, bool> channels = new Dictionary<int, bool>();

        // False when already initialised, until BASS_Free.
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            if (initialised)
                return false;
            initialised = true;
            return true;
        }

        // Frees every stream.
        public static bool BASS_Free()
        {
            lock (channels)
                channels.Clear();
            initialised = false;
            return true;
        }

        // A new handle for a RIFF/WAVE file; 0 for a missing file, another format, or before BASS_Init.
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            if (!initialised || !File.Exists(file))
                return 0;
            string header = Encoding.ASCII.GetString(File.ReadAllBytes(file).Take(12).ToArray());
            if (header.Length < 12 || !header.StartsWith("RIFF") || !header.EndsWith("WAVE"))
                return 0;
            lock (channels)
            {
                channels.Add(channels.Count + 1, false);
                return channels.Count;
            }
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            lock (channels)
            {
                if (!channels.ContainsKey(handle))
                    return false;
                if (restart || !channels[handle])
                    Console.WriteLine("[son] canal " + handle + (restart ? " : lecture depuis le début" : " : lecture reprise"));
                channels[handle] = true;
                return true;
            }
        }

        public static bool BASS_ChannelStop(int handle)
        {
            lock (channels)
            {
                if (!channels.ContainsKey(handle))
                    return false;
                channels[handle] = false;
                Console.WriteLine("[son] canal " + handle + " : arrêt");
                return true;
            }
        }
    }
}

/*
 * Stand-in for the FMOD audio engine and its Unity integration (not the real ones). createSound
 * checks that the file exists and starts like a WAV, Ogg or MP3 file; nothing is decoded, and
 * "playing" a sound prints which file plays, in 2D or in 3D and where, to standard error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_FILE_NOTFOUND,
        ERR_FORMAT
    }

    [Flags]
    public enum MODE : uint
    {
        /// <summary>
        /// These flag values differ from FMOD's own MODE values.
        /// </summary>
        DEFAULT = 0,
        CREATESAMPLE = 1,
        _3D = 2,
        _3D_LINEARROLLOFF = 4
    }

    public struct VECTOR
    {
        public float x, y, z;
    }

    public struct ChannelGroup
    {
    }

    public class Sound
    {
        internal string Path;
        internal MODE Mode;
        internal float MinDistance, MaxDistance;

        /// <summary>Nothing is held in memory here, so there is nothing to free.</summary>
        public RESULT release() => RESULT.OK;

        public RESULT set3DMinMaxDistance(float min, float max)
        {
            MinDistance = min;
            MaxDistance = max;
            return RESULT.OK;
        }
    }

    public class Channel
    {
        internal Sound Sound;
        internal VECTOR Position;
        internal bool Playing;

        /// <summary>
        /// The velocity argument is ignored in this stub, unlike FMOD, which uses a channel's 3D
        /// velocity for Doppler.
        /// </summary>
        public RESULT set3DAttributes(ref VECTOR pos, ref VECTOR vel)
        {
            Position = pos;
            return RESULT.OK;
        }

        public RESULT setPaused(bool paused)
        {
            if (!paused && !Playing)
            {
                Playing = true;
                string where = Sound.Mode.HasFlag(MODE._3D)
                    ? string.Format(CultureInfo.InvariantCulture, "3D at ({0}, {1}, {2}) within {3}-{4}", Position.x, Position.y, Position.z, Sound.MinDistance, Sound.MaxDistance)
                    : "2D";
                Console.Error.WriteLine($"[FMOD] playing {System.Show(Sound.Path)} {where}");
            }
            return RESULT.OK;
        }

        /// <summary>
        /// Here a stopped channel can be unpaused and plays again, unlike FMOD, where stopping a
        /// channel makes its handle invalid.
        /// </summary>
        public RESULT stop()
        {
            if (Playing)
                Console.Error.WriteLine($"[FMOD] stopped {System.Show(Sound.Path)}");
            Playing = false;
            return RESULT.OK;
        }
    }

    public class System
    {
        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = null;
            if (!File.Exists(name))
                return RESULT.ERR_FILE_NOTFOUND;

            var head = new byte[12];
            using (FileStream stream = File.OpenRead(name))
                stream.ReadExactly(head, 0, (int)Math.Min(head.Length, stream.Length));
            string text = Encoding.ASCII.GetString(head);
            bool wav = text.StartsWith("RIFF") && text.Substring(8, 4) == "WAVE";
            bool ogg = text.StartsWith("OggS");
            bool mp3 = text.StartsWith("ID3") || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0);
            if (!wav && !ogg && !mp3)
                return RESULT.ERR_FORMAT;

            sound = new Sound { Path = name, Mode = mode };
            return RESULT.OK;
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = new Channel { Sound = sound };
            return channel.setPaused(paused);
        }

        internal static string Show(string path) => global::System.IO.Path.GetRelativePath(Environment.CurrentDirectory, path).Replace('\\', '/');
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        public static FMOD.System CoreSystem { get; } = new FMOD.System();
    }
}

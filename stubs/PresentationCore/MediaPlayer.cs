// Stand-in for the sound device: WPF's System.Windows.Media.MediaPlayer does not exist outside
// Windows. It plays nothing; it writes one console line for Open, Play and Stop, naming the file
// and volume, so a run shows what the bell would play. Only the members AudioEngine calls are here.
using System;

namespace System.Windows.Media
{
    public class MediaPlayer
    {
        private Uri _source;

        /// <summary>
        /// Never raised, since nothing plays; AudioEngine also ends tracks by their estimated length.
        /// </summary>
        public event EventHandler MediaEnded;

        public double Volume { get; set; } = 0.5;

        public TimeSpan Position { get; set; }

        public void Open(Uri source)
        {
            _source = source;
            Position = TimeSpan.Zero;
            Console.WriteLine("[MediaPlayer] Open " + Describe());
        }

        public void Play()
        {
            Console.WriteLine("[MediaPlayer] Play " + Describe());
        }

        public void Stop()
        {
            Console.WriteLine("[MediaPlayer] Stop " + Describe());
        }

        public void Close()
        {
            _source = null;
        }

        private string Describe()
        {
            string file = _source != null ? _source.LocalPath : "(ninguno)";
            return file + " (volumen " + (int)Math.Round(Volume * 100) + "%, desde " + Position + ")";
        }
    }
}

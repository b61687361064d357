// Stand-in for WPF's PresentationFramework, which Mono lacks: only the types and members that
// Launcher.exe uses. It keeps the values it is given and plays nothing.
using System;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum MediaState
    {
        Manual,
        Play,
        Close,
        Pause,
        Stop
    }

    public class MediaElement : UIElement
    {
        public event RoutedEventHandler MediaEnded;

        public MediaState LoadedBehavior { get; set; } = MediaState.Play;

        public MediaState UnloadedBehavior { get; set; } = MediaState.Close;

        public Stretch Stretch { get; set; } = Stretch.Uniform;

        public bool IsMuted { get; set; }

        public double Volume { get; set; } = 0.5d;

        public TimeSpan Position { get; set; }

        public Uri Source { get; set; }

        public void Play()
        {
        }

        public void Stop()
        {
            Position = TimeSpan.Zero;
        }
    }
}

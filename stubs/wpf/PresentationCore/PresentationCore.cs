// Stand-in for WPF's PresentationCore, which Mono lacks: only the types and members that
// Launcher.exe uses. It keeps the values it is given and plays nothing.
using System;

namespace System.Windows
{
    public class UIElement
    {
        public double Opacity { get; set; } = 1d;

        public bool Focusable { get; set; }

        public bool IsHitTestVisible { get; set; } = true;
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
}

namespace System.Windows.Media
{
    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public class MediaPlayer
    {
        public event EventHandler MediaEnded;

        public double Volume { get; set; } = 0.5d;

        public TimeSpan Position { get; set; }

        public void Open(Uri source)
        {
            Position = TimeSpan.Zero;
        }

        public void Play()
        {
        }

        public void Pause()
        {
        }

        public void Stop()
        {
            Position = TimeSpan.Zero;
        }

        public void Close()
        {
        }
    }
}

// Stand-in for WPF's WindowsFormsIntegration, which Mono lacks: an ElementHost that is a plain
// Windows Forms control holding its WPF child and drawing nothing of it.
using System.Windows.Forms;

namespace System.Windows.Forms.Integration
{
    public class ElementHost : Control
    {
        public ElementHost()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }

        public bool BackColorTransparent { get; set; }

        public UIElement Child { get; set; }
    }
}

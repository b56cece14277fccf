// Plain stand-in for MaterialSkin (a Material Design skin for WinForms, not to be had here): the form, button and
// label that the client's two-factor dialog derives from, as plain WinForms controls without the skin's drawing.
namespace MaterialSkin
{
    public enum MouseState
    {
        HOVER,
        DOWN,
        OUT
    }
}

namespace MaterialSkin.Controls
{
    using System.Windows.Forms;

    public class MaterialForm : Form
    {
        /// <summary>
        /// Whether the user may resize the window.
        /// </summary>
        public bool Sizable
        {
            get => FormBorderStyle == FormBorderStyle.Sizable;
            set => FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
        }
    }

    public class MaterialRaisedButton : Button
    {
        public int Depth { get; set; }

        public MouseState MouseState { get; set; }

        public bool Primary { get; set; }
    }

    public class MaterialLabel : Label
    {
        public int Depth { get; set; }

        public MouseState MouseState { get; set; }
    }
}

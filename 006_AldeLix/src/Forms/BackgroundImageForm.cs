using System.Windows.Forms;

namespace AldeLix.Forms
{
    /// <summary>
    /// A borderless window filling a screen with its background image, behind the content.
    /// </summary>
    public class BackgroundImageForm : Form
    {
        public BackgroundImageForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackgroundImageLayout = ImageLayout.Stretch;
        }
    }
}

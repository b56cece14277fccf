/*
 * Shows a borderless, topmost overlay sized to a given screen rectangle. It displays either a
 * detail view (name, configured location, client IP, an ID block and a logo) or only the name in
 * the bottom-right corner. The form's background color equals its TransparencyKey, so only the
 * labels, table and logo show through. The constructor fills the text first, then sizes the form,
 * then positions the children, because the centering and corner placement read the final sizes.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.Forms
{
    public class SplashNameId : Form
    {
        private Label lblName;
        private Label lblWindowsID;
        private Panel panel1;
        private PictureBox picLogo;
        private Timer timer1;
        private TableLayoutPanel tableLayoutPanel1;
        private Label label1;
        private Label lblClientIp;
        private Label labelNameBottom;
        private IContainer components = null;

        public SplashNameId() { }
        public SplashNameId(string name, string id, Rectangle bounds, string clientIp, bool showScreenNameOnly)
        {
            InitializeComponent();

            // False fills the four detail labels and hides the bottom name; true shows only
            // labelNameBottom.
            if (!showScreenNameOnly)
            {
                lblName.Text = "Name: " + name;
                label1.Text = "Location: " + SettingsService.Instance.Config.LocationName;
                lblClientIp.Text = "ClientIP: " + clientIp;
                lblWindowsID.Text = id;
                labelNameBottom.Visible = false;
            }
            else
            {
                labelNameBottom.Text = name;
                lblName.Visible = false;
                label1.Visible = false;
                lblClientIp.Visible = false;
                lblWindowsID.Visible = false;
                picLogo.Visible = false;
                tableLayoutPanel1.Visible = false;
            }

            Location = bounds.Location;

            SetFontSize(bounds);
            SetBounds(bounds);
            // Must follow SetBounds: panel1 is docked to fill, so its size and the form Size read
            // here come from the new bounds.
            SetPanelBounds();
            lblWindowsID.TextAlign = ContentAlignment.MiddleCenter;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // Extended styles let mouse input pass through, keep the window from taking focus
                // when shown, and keep it out of the Alt+Tab list.
                const int wsExTransparent = 0x00000020;
                const int wsExNoActivate = 0x08000000;
                const int wsExToolWindow = 0x00000080;
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= wsExTransparent | wsExNoActivate | wsExToolWindow;

                return cp;
            }
        }

        public void UpdateName(string name)
        {
            lblName.Text = "Name: " + name;
        }

        /// <summary>
        /// The bounds argument is unused; the font is always 65pt with regular style, so the
        /// designer's bold is dropped.
        /// </summary>
        private void SetFontSize(Rectangle bounds)
        {
            lblName.Font = new Font("Microsoft Sans Serif", 65);
        }

        private void SetPanelBounds()
        {
            // Centers the ID block, e.g. panel width 1814 and table width 1098 give Left = 358.
            tableLayoutPanel1.Left = (panel1.Width - tableLayoutPanel1.Width)/2;
            tableLayoutPanel1.Top = (panel1.Height - tableLayoutPanel1.Height)/2;
            picLogo.Location = new Point(60, Size.Height - 225);

            // Puts the measured text box's bottom-right corner on the form's bottom-right corner.
            labelNameBottom.Location = new Point(Size.Width - TextRenderer.MeasureText(labelNameBottom.Text, labelNameBottom.Font).Width, Size.Height - TextRenderer.MeasureText(labelNameBottom.Text, labelNameBottom.Font).Height);
        }

        private void SetBounds(Rectangle bounds)
        {
            Width = bounds.Width;
            Height = bounds.Height;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SplashNameId));
            lblName = new Label();
            lblWindowsID = new Label();
            panel1 = new Panel();
            lblClientIp = new Label();
            label1 = new Label();
            picLogo = new PictureBox();
            tableLayoutPanel1 = new TableLayoutPanel();
            timer1 = new Timer(components);
            labelNameBottom = new Label();
            panel1.SuspendLayout();
            ((ISupportInitialize)picLogo).BeginInit();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // lblName
            // 
            lblName.AutoSize = true;
            lblName.BackColor = Color.Transparent;
            lblName.Font = new Font("Microsoft Sans Serif", 65F, FontStyle.Bold, GraphicsUnit.Point, 177);
            lblName.ForeColor = Color.LightSkyBlue;
            lblName.Location = new Point(0, 0);
            lblName.Margin = new Padding(4, 0, 4, 0);
            lblName.Name = "lblName";
            lblName.Size = new Size(449, 148);
            lblName.TabIndex = 0;
            lblName.Text = "Name:";
            lblName.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblWindowsID
            // 
            lblWindowsID.BackColor = Color.LightSkyBlue;
            lblWindowsID.Dock = DockStyle.Fill;
            lblWindowsID.Font = new Font("Microsoft Sans Serif", 249.75F, FontStyle.Bold, GraphicsUnit.Point, 177);
            lblWindowsID.Location = new Point(4, 0);
            lblWindowsID.Margin = new Padding(4, 0, 4, 0);
            lblWindowsID.Name = "lblWindowsID";
            tableLayoutPanel1.SetRowSpan(lblWindowsID, 2);
            lblWindowsID.Size = new Size(1090, 795);
            lblWindowsID.TabIndex = 1;
            lblWindowsID.Text = "1";
            lblWindowsID.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // panel1
            // 
            panel1.AutoSize = true;
            panel1.Controls.Add(labelNameBottom);
            panel1.Controls.Add(lblClientIp);
            panel1.Controls.Add(label1);
            panel1.Controls.Add(picLogo);
            panel1.Controls.Add(tableLayoutPanel1);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new Point(0, 0);
            panel1.Margin = new Padding(4, 5, 4, 5);
            panel1.Name = "panel1";
            panel1.Size = new Size(1814, 1212);
            panel1.TabIndex = 4;
            // 
            // lblClientIp
            // 
            lblClientIp.AutoSize = true;
            lblClientIp.BackColor = Color.Transparent;
            lblClientIp.Font = new Font("Microsoft Sans Serif", 65F, FontStyle.Bold, GraphicsUnit.Point, 177);
            lblClientIp.ForeColor = Color.LightSkyBlue;
            lblClientIp.Location = new Point(0, 306);
            lblClientIp.Margin = new Padding(4, 0, 4, 0);
            lblClientIp.Name = "lblClientIp";
            lblClientIp.Size = new Size(600, 148);
            lblClientIp.TabIndex = 3;
            lblClientIp.Text = "Client IP:";
            lblClientIp.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.BackColor = Color.Transparent;
            label1.Font = new Font("Microsoft Sans Serif", 65F, FontStyle.Bold, GraphicsUnit.Point, 177);
            label1.ForeColor = Color.LightSkyBlue;
            label1.Location = new Point(0, 151);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new Size(598, 148);
            label1.TabIndex = 1;
            label1.Text = "Location:";
            label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // picLogo
            // 
            picLogo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            picLogo.BackColor = Color.Transparent;
            picLogo.BackgroundImage = (Image)resources.GetObject("picLogo.BackgroundImage");
            picLogo.Location = new Point(4, 952);
            picLogo.Margin = new Padding(4, 5, 4, 5);
            picLogo.Name = "picLogo";
            picLogo.Size = new Size(640, 166);
            picLogo.SizeMode = PictureBoxSizeMode.AutoSize;
            picLogo.TabIndex = 2;
            picLogo.TabStop = false;
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.BackColor = Color.LightSkyBlue;
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(lblWindowsID, 0, 0);
            tableLayoutPanel1.Location = new Point(325, 49);
            tableLayoutPanel1.Margin = new Padding(4, 5, 4, 5);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 80F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            tableLayoutPanel1.Size = new Size(1098, 795);
            tableLayoutPanel1.TabIndex = 0;
            // 
            // labelNameBottom
            // 
            labelNameBottom.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            labelNameBottom.AutoSize = true;
            labelNameBottom.BackColor = Color.Transparent;
            labelNameBottom.Font = new Font("Microsoft Sans Serif", 65F, FontStyle.Bold, GraphicsUnit.Point, 177);
            labelNameBottom.ForeColor = Color.LightSkyBlue;
            labelNameBottom.Margin = new Padding(4, 0, 4, 0);
            labelNameBottom.Name = "labelNameBottom";
            labelNameBottom.TabIndex = 5;
            labelNameBottom.Text = "Name:";
            labelNameBottom.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // SplashNameId
            // 
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(0, 192, 0);
            ClientSize = new Size(1814, 1212);
            Controls.Add(lblName);
            Controls.Add(panel1);
            ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(4, 5, 4, 5);
            Name = "SplashNameId";
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.Manual;
            Text = "SplashNameId";
            TopMost = true;
            TransparencyKey = Color.FromArgb(0, 192, 0);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((ISupportInitialize)picLogo).EndInit();
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

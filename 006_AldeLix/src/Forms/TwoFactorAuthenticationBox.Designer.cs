namespace AldeLix.Forms
{
    partial class TwoFactorAuthenticationBox
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TwoFactorAuthenticationBox));
            this.label3 = new System.Windows.Forms.Label();
            this.codeBox = new System.Windows.Forms.TextBox();
            this.submitBtn = new MaterialSkin.Controls.MaterialRaisedButton();
            this.codeLabel = new MaterialSkin.Controls.MaterialLabel();
            this.materialLabel2 = new MaterialSkin.Controls.MaterialLabel();
            this.errorLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = System.Drawing.SystemColors.Window;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F);
            this.label3.Location = new System.Drawing.Point(25, 385);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(0, 18);
            this.label3.TabIndex = 2;
            // 
            // codeBox
            // 
            this.codeBox.BackColor = System.Drawing.SystemColors.Window;
            this.codeBox.Font = new System.Drawing.Font("MS Reference Sans Serif", 13F);
            this.codeBox.Location = new System.Drawing.Point(110, 141);
            this.codeBox.Name = "codeBox";
            this.codeBox.Size = new System.Drawing.Size(225, 29);
            this.codeBox.TabIndex = 7;
            // 
            // submitBtn
            // 
            this.submitBtn.Cursor = System.Windows.Forms.Cursors.Hand;
            this.submitBtn.Depth = 0;
            this.submitBtn.Location = new System.Drawing.Point(110, 211);
            this.submitBtn.MouseState = MaterialSkin.MouseState.HOVER;
            this.submitBtn.Name = "submitBtn";
            this.submitBtn.Primary = true;
            this.submitBtn.Size = new System.Drawing.Size(225, 37);
            this.submitBtn.TabIndex = 10;
            this.submitBtn.Text = "Submit";
            this.submitBtn.UseVisualStyleBackColor = true;
            this.submitBtn.Click += new System.EventHandler(this.confirmBtn_Click);
            // 
            // codeLabel
            // 
            this.codeLabel.Depth = 0;
            this.codeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.codeLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.codeLabel.Location = new System.Drawing.Point(12, 117);
            this.codeLabel.MouseState = MaterialSkin.MouseState.HOVER;
            this.codeLabel.Name = "codeLabel";
            this.codeLabel.Size = new System.Drawing.Size(420, 21);
            this.codeLabel.TabIndex = 17;
            this.codeLabel.Text = "Enter the 6-digit code from the authentication app you set up:";
            // 
            // materialLabel2
            // 
            this.materialLabel2.Depth = 0;
            this.materialLabel2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.materialLabel2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(222)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.materialLabel2.Location = new System.Drawing.Point(12, 68);
            this.materialLabel2.MouseState = MaterialSkin.MouseState.HOVER;
            this.materialLabel2.Name = "materialLabel2";
            this.materialLabel2.Size = new System.Drawing.Size(420, 40);
            this.materialLabel2.TabIndex = 12;
            this.materialLabel2.Text = "Your account has two-factor authentication switched on, which requires this extra" +
    " login step.";
            // 
            // errorLabel
            // 
            this.errorLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.errorLabel.ForeColor = System.Drawing.Color.Red;
            this.errorLabel.Location = new System.Drawing.Point(110, 174);
            this.errorLabel.Name = "errorLabel";
            this.errorLabel.Size = new System.Drawing.Size(225, 34);
            this.errorLabel.TabIndex = 19;
            this.errorLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // TwoFactorAuthenticationBox
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(444, 260);
            this.Controls.Add(this.errorLabel);
            this.Controls.Add(this.codeLabel);
            this.Controls.Add(this.materialLabel2);
            this.Controls.Add(this.submitBtn);
            this.Controls.Add(this.codeBox);
            this.Controls.Add(this.label3);
            this.Cursor = System.Windows.Forms.Cursors.Arrow;
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TwoFactorAuthenticationBox";
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Confirm two-factor authentication";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox codeBox;
        private MaterialSkin.Controls.MaterialRaisedButton submitBtn;
        private MaterialSkin.Controls.MaterialLabel codeLabel;
        private MaterialSkin.Controls.MaterialLabel materialLabel2;
        private System.Windows.Forms.Label errorLabel;
    }
}

using System.Windows.Forms;

namespace Tweet_SQL_Config
{
    partial class Form2
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form2));
            this.installMessages = new System.Windows.Forms.TextBox();
            this.installBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.saveLogBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // installMessages
            // 
            this.installMessages.Location = new System.Drawing.Point(12, 12);
            this.installMessages.Multiline = true;
            this.installMessages.Name = "installMessages";
            this.installMessages.ReadOnly = true;
            this.installMessages.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.installMessages.Size = new System.Drawing.Size(260, 197);
            this.installMessages.TabIndex = 1;
            // 
            // installBtn
            // 
            this.installBtn.Location = new System.Drawing.Point(104, 229);
            this.installBtn.Name = "installBtn";
            this.installBtn.Size = new System.Drawing.Size(75, 23);
            this.installBtn.TabIndex = 2;
            this.installBtn.Text = "Install";
            this.installBtn.UseVisualStyleBackColor = true;
            this.installBtn.Click += new System.EventHandler(this.installBtn_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.Location = new System.Drawing.Point(197, 228);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.cancelBtn.TabIndex = 3;
            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.UseVisualStyleBackColor = true;
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            // 
            // saveLogBtn
            // 
            this.saveLogBtn.Location = new System.Drawing.Point(12, 229);
            this.saveLogBtn.Name = "saveLogBtn";
            this.saveLogBtn.Size = new System.Drawing.Size(75, 23);
            this.saveLogBtn.TabIndex = 4;
            this.saveLogBtn.Text = "Save Log";
            this.saveLogBtn.UseVisualStyleBackColor = true;
            this.saveLogBtn.Click += new System.EventHandler(this.saveLogBtn_Click);
            // 
            // Form2
            // 
            this.AcceptButton = this.installBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelBtn;
            this.ClientSize = new System.Drawing.Size(284, 264);
            this.Controls.Add(this.saveLogBtn);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.installBtn);
            this.Controls.Add(this.installMessages);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form2";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Install Tweet-SQL Procedures";
            this.Load += new System.EventHandler(this.Form2_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form2_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private TextBox installMessages;
        private Button installBtn;
        private Button cancelBtn;
        private Button saveLogBtn;
    }
}

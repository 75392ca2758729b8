namespace ImportXmlKH
{
    partial class Form1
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
            this.paProgress = new System.Windows.Forms.Panel();
            this.pBar1 = new System.Windows.Forms.ProgressBar();
            this.paMemo = new System.Windows.Forms.Panel();
            this.btClose = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.btNacist = new System.Windows.Forms.Button();
            this.paProgress.SuspendLayout();
            this.paMemo.SuspendLayout();
            this.SuspendLayout();
            // 
            // paProgress
            // 
            this.paProgress.Controls.Add(this.pBar1);
            this.paProgress.Dock = System.Windows.Forms.DockStyle.Top;
            this.paProgress.Location = new System.Drawing.Point(0, 0);
            this.paProgress.Name = "paProgress";
            this.paProgress.Size = new System.Drawing.Size(377, 43);
            this.paProgress.TabIndex = 2;
            // 
            // pBar1
            // 
            this.pBar1.Location = new System.Drawing.Point(12, 9);
            this.pBar1.Name = "pBar1";
            this.pBar1.Size = new System.Drawing.Size(357, 25);
            this.pBar1.TabIndex = 0;
            // 
            // paMemo
            // 
            this.paMemo.Controls.Add(this.btNacist);
            this.paMemo.Controls.Add(this.btClose);
            this.paMemo.Controls.Add(this.textBox1);
            this.paMemo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.paMemo.Location = new System.Drawing.Point(0, 43);
            this.paMemo.Name = "paMemo";
            this.paMemo.Size = new System.Drawing.Size(377, 457);
            this.paMemo.TabIndex = 3;
            // 
            // btClose
            // 
            this.btClose.Location = new System.Drawing.Point(94, 6);
            this.btClose.Name = "btClose";
            this.btClose.Size = new System.Drawing.Size(76, 25);
            this.btClose.TabIndex = 3;
            this.btClose.Text = "Zavřít";
            this.btClose.UseVisualStyleBackColor = true;
            this.btClose.Click += new System.EventHandler(this.btClose_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(12, 37);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBox1.Size = new System.Drawing.Size(353, 400);
            this.textBox1.TabIndex = 2;
            // 
            // btNacist
            // 
            this.btNacist.Location = new System.Drawing.Point(12, 6);
            this.btNacist.Name = "btNacist";
            this.btNacist.Size = new System.Drawing.Size(76, 25);
            this.btNacist.TabIndex = 4;
            this.btNacist.Text = "Načíst";
            this.btNacist.UseVisualStyleBackColor = true;
            this.btNacist.Click += new System.EventHandler(this.btNacist_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(377, 500);
            this.Controls.Add(this.paMemo);
            this.Controls.Add(this.paProgress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Probíhá import dat, čekejte prosím...";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.paProgress.ResumeLayout(false);
            this.paMemo.ResumeLayout(false);
            this.paMemo.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.Panel paProgress;
        private System.Windows.Forms.Panel paMemo;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.ProgressBar pBar1;
        private System.Windows.Forms.Button btClose;
        private System.Windows.Forms.Button btNacist;
    }
}

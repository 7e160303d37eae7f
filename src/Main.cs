/*
 * Borderless form without a taskbar entry whose only control is a read-only text box used as a
 * rolling log. Its constructor starts LauncherController, so the whole startup runs before the
 * message loop begins. The controller writes through LogToUI, AppendLog and ChangeLastLine on the
 * UI thread, and hides or shows the form around the central process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;

namespace SmartwallLauncher
{
    public class Main : Form
    {
        private TextBox LOG;
        private System.ComponentModel.IContainer components = null;

        public Main()
        {
            InitializeComponent();
            LauncherController.Instance.Start(this);
        }

        public void LogToUI(string msg)
        {
            // Keeps text area bounded to 10 lines
            string[] lines = LOG.Text.Split(new string[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            // With 10 or more non-empty lines, the oldest is dropped before the append. For
            // example, 10 lines become 9 and the new message makes 10.
            if(lines.Length > 9)
            {
                string newLog = string.Empty;
                newLog += lines[1];
                for (int i = 2; i < lines.Length; i++)
                {
                    newLog += "\r\n";
                    newLog += lines[i];
                }

                LOG.Text = newLog;
            }

            LOG.Text += "\r\n" + msg;
        }

        public void AppendLog(string toAdd)
        {
            // Adds to the current last line with no line break.
            LOG.Text += toAdd;
        }

        public void ChangeLastLine(string newLine)
        {
            // Remove last line...
            string[] lines = LOG.Text.Split(new string[] { "\r\n" }, System.StringSplitOptions.None);
            // Keeps everything up to and including the last line break; when there is none, the
            // whole text is replaced.
            LOG.Text = LOG.Text.Remove(LOG.Text.Length - lines[lines.Length - 1].Length);

            // ... and add new one
            LOG.Text += newLine;
        }

        private void LOG_TextChanged(object sender, EventArgs e)
        {

        }

        internal void HideView()
        {
            LOG.Hide();
            // The form becomes fully transparent rather than closed, so it stays running while the
            // central process runs.
            Opacity = 0;
        }

        internal void ShowView()
        {
            LOG.Show();
            Opacity = 100;
        }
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
            this.LOG = new TextBox();
            this.SuspendLayout();
            // 
            // LOG
            // 
            this.LOG.BackColor = System.Drawing.Color.Black;
            this.LOG.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LOG.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.LOG.Location = new System.Drawing.Point(-2, -2);
            this.LOG.Multiline = true;
            this.LOG.Name = "LOG";
            this.LOG.ReadOnly = true;
            this.LOG.Size = new System.Drawing.Size(491, 312);
            this.LOG.TabIndex = 0;
            this.LOG.TabStop = false;
            this.LOG.TextChanged += new System.EventHandler(this.LOG_TextChanged);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(486, 306);
            this.ControlBox = false;
            this.Controls.Add(this.LOG);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "Main";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Smartwall";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}

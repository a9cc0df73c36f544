/*
 * A modal WinForms dialog that shows an error message and a read-only details box. It can also
 * show a button that opens a log file through the shell. Show builds the dialog, makes the cursor
 * visible and blocks until the user closes it.
 */
using Halfling.IO;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#nullable enable

namespace Halfling.Errors.Winforms
{
    public class ErrorBox : System.Windows.Forms.Form
    {
        private readonly AbsolutePath? _logFile;

        private IContainer components = null!;
        private Label bigText = null!;
        private Label headerText = null!;
        private Label messageText = null!;
        private Button okButton = null!;
        private TextBox detailsText = null!;
        private Label spacer = null!;
        private Label belowOkSpacer = null!;
        private Label aboveDetailsSpacer = null!;
        private Button logButton = null!;

        public ErrorBox(string? message, string? details, AbsolutePath? logFile = null)
        {
            // Only message is required. A null details falls back to the message text.
            if (message == null) throw new ArgumentNullException(nameof(message));

            InitializeComponent();

            messageText.Text = message;
            // The multiline TextBox breaks lines only on "\r\n", so each bare "\n" is widened to
            // that pair.
            detailsText.Text = (details ?? message).Replace("\n", "\r\n");
            _logFile = logFile;
            // The log button appears only when a path was given, which is why OnLogClicked can
            // assume _logFile is set.
            logButton.Visible = _logFile != null;
        }

        public static void Show(string message, string? details, AbsolutePath? logFile = null)
        {
            var eb = new ErrorBox(message, details, logFile);
            // Brings the mouse cursor back before ShowDialog, which blocks until the form closes.
            Cursor.Show();
            eb.ShowDialog();
        }

        private void OnOkClicked(object? sender, EventArgs e)
        {
            Close();
        }

        private void OnLogClicked(object? sender, EventArgs e)
        {
            // The path is turned into a string by an explicit conversion and passed to the shell
            // to open.
            Util.ShellExecute((string)_logFile!);
        }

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
            this.bigText = new System.Windows.Forms.Label();
            this.headerText = new System.Windows.Forms.Label();
            this.messageText = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.detailsText = new System.Windows.Forms.TextBox();
            this.spacer = new System.Windows.Forms.Label();
            this.belowOkSpacer = new System.Windows.Forms.Label();
            this.aboveDetailsSpacer = new System.Windows.Forms.Label();
            this.logButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // bigText
            // 
            this.bigText.Dock = System.Windows.Forms.DockStyle.Left;
            this.bigText.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bigText.ForeColor = System.Drawing.Color.Red;
            this.bigText.Location = new System.Drawing.Point(11, 10);
            this.bigText.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.bigText.Name = "bigText";
            this.bigText.Size = new System.Drawing.Size(117, 370);
            this.bigText.TabIndex = 0;
            this.bigText.Text = "ERROR!";
            // 
            // headerText
            // 
            this.headerText.AutoSize = true;
            this.headerText.Dock = System.Windows.Forms.DockStyle.Top;
            this.headerText.Location = new System.Drawing.Point(128, 10);
            this.headerText.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.headerText.Name = "headerText";
            this.headerText.Size = new System.Drawing.Size(257, 17);
            this.headerText.TabIndex = 1;
            this.headerText.Text = "An error has occured in the application.";
            // 
            // messageText
            // 
            this.messageText.AutoSize = true;
            this.messageText.Dock = System.Windows.Forms.DockStyle.Top;
            this.messageText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.messageText.Location = new System.Drawing.Point(128, 27);
            this.messageText.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.messageText.Name = "messageText";
            this.messageText.Size = new System.Drawing.Size(197, 17);
            this.messageText.TabIndex = 2;
            this.messageText.Text = "Error message goes here.";
            this.messageText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // okButton
            // 
            this.okButton.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(128)))));
            this.okButton.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.okButton.Location = new System.Drawing.Point(128, 334);
            this.okButton.Margin = new System.Windows.Forms.Padding(4);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(517, 39);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = false;
            this.okButton.Click += new System.EventHandler(this.OnOkClicked);
            // 
            // detailsText
            // 
            this.detailsText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.detailsText.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.detailsText.Location = new System.Drawing.Point(128, 51);
            this.detailsText.Margin = new System.Windows.Forms.Padding(4);
            this.detailsText.Multiline = true;
            this.detailsText.Name = "detailsText";
            this.detailsText.ReadOnly = true;
            this.detailsText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.detailsText.Size = new System.Drawing.Size(517, 237);
            this.detailsText.TabIndex = 5;
            this.detailsText.Text = "No additional info.";
            this.detailsText.WordWrap = false;
            // 
            // spacer
            // 
            this.spacer.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.spacer.Location = new System.Drawing.Point(128, 288);
            this.spacer.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.spacer.Name = "spacer";
            this.spacer.Size = new System.Drawing.Size(517, 7);
            this.spacer.TabIndex = 8;
            // 
            // belowOkSpacer
            // 
            this.belowOkSpacer.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.belowOkSpacer.Location = new System.Drawing.Point(128, 373);
            this.belowOkSpacer.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.belowOkSpacer.Name = "belowOkSpacer";
            this.belowOkSpacer.Size = new System.Drawing.Size(517, 7);
            this.belowOkSpacer.TabIndex = 9;
            // 
            // aboveDetailsSpacer
            // 
            this.aboveDetailsSpacer.Dock = System.Windows.Forms.DockStyle.Top;
            this.aboveDetailsSpacer.Location = new System.Drawing.Point(128, 44);
            this.aboveDetailsSpacer.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.aboveDetailsSpacer.Name = "aboveDetailsSpacer";
            this.aboveDetailsSpacer.Size = new System.Drawing.Size(517, 7);
            this.aboveDetailsSpacer.TabIndex = 10;
            // 
            // logButton
            // 
            this.logButton.BackColor = System.Drawing.SystemColors.Control;
            this.logButton.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.logButton.Location = new System.Drawing.Point(128, 295);
            this.logButton.Margin = new System.Windows.Forms.Padding(4);
            this.logButton.Name = "logButton";
            this.logButton.Size = new System.Drawing.Size(517, 39);
            this.logButton.TabIndex = 11;
            this.logButton.Text = "Open Log File";
            this.logButton.UseVisualStyleBackColor = false;
            this.logButton.Click += new System.EventHandler(this.OnLogClicked);
            // 
            // ErrorBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(656, 390);
            this.Controls.Add(this.detailsText);
            this.Controls.Add(this.spacer);
            this.Controls.Add(this.logButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.belowOkSpacer);
            this.Controls.Add(this.aboveDetailsSpacer);
            this.Controls.Add(this.messageText);
            this.Controls.Add(this.headerText);
            this.Controls.Add(this.bigText);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "ErrorBox";
            this.Padding = new System.Windows.Forms.Padding(11, 10, 11, 10);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Error!";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}

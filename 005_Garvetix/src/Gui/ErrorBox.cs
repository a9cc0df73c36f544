/*
 * Shows a fatal error in a modal Windows Forms dialog. Show builds the form and makes the cursor
 * visible before opening it. The buttons close the dialog, open the log file, or relaunch the
 * program with --no-mods and end this process.
 */
using Halfling.IO;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Garvetix.Gui
{
    public class ErrorBox : Form
    {
        readonly AbsolutePath _logFile;

        IContainer components;
        System.Windows.Forms.Label bigText;
        System.Windows.Forms.Label headerText;
        System.Windows.Forms.Label messageText;
        System.Windows.Forms.Button okButton;
        TextBox detailsText;
        System.Windows.Forms.Label spacer;
        System.Windows.Forms.Label belowOkSpacer;
        System.Windows.Forms.Label aboveDetailsSpacer;
        System.Windows.Forms.Button logButton;
        System.Windows.Forms.Button noModsBtn;

        public ErrorBox(string message, string? details, AbsolutePath logFile, bool hasMods)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            InitializeComponent();
            messageText.Text = message;
            // Without details the message is shown again, and each bare \n becomes \r\n so the
            // multiline TextBox breaks the lines.
            detailsText.Text = (details ?? message).Replace("\n", "\r\n");
            _logFile = logFile;
            logButton.Visible = _logFile != null;
            noModsBtn.Visible = hasMods;
        }

        public static void Show(string message, string? details, AbsolutePath logFile, bool hasMods)
        {
            var form = new ErrorBox(message, details, logFile, hasMods);
            Cursor.Show();
            form.ShowDialog();
        }

        void OnOkClicked(object sender, EventArgs e)
        {
            Close();
        }

        void OnLogClicked(object sender, EventArgs e)
        {
            Halfling.Util.ShellExecute((string)(FilePath)_logFile);
        }

        void OnNoModsClicked(object sender, EventArgs e)
        {
            Close();
            string[] cmdArgs = Environment.GetCommandLineArgs();
            // Rebuilds the executable path beside the first command-line argument with an .exe
            // extension, so dir\Garvetix.dll yields dir\Garvetix.exe. The remaining arguments are
            // then copied over in order.
            string path = Path.Combine(Path.GetDirectoryName(cmdArgs[0]), Path.GetFileNameWithoutExtension(cmdArgs[0]) + ".exe");
            var info = new ProcessStartInfo(path);
            for (int i = 1; i < cmdArgs.Length; i++)
                info.ArgumentList.Add(cmdArgs[i]);
            info.ArgumentList.Add("--no-mods");
            info.WorkingDirectory = Environment.CurrentDirectory;
            Process.Start(info);
            // Kills the current process right after starting the new one instead of returning to
            // the caller.
            Process.GetCurrentProcess().Kill();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docked controls are laid out from the last added backwards. bigText therefore takes the
        /// left edge first, the top and bottom strips follow, and detailsText, added first, fills
        /// whatever space remains.
        /// </summary>
        void InitializeComponent()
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
            this.noModsBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // bigText
            // 
            this.bigText.Dock = System.Windows.Forms.DockStyle.Left;
            this.bigText.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.bigText.ForeColor = System.Drawing.Color.Red;
            this.bigText.Location = new System.Drawing.Point(16, 16);
            this.bigText.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.bigText.Name = "bigText";
            this.bigText.Size = new System.Drawing.Size(176, 577);
            this.bigText.TabIndex = 0;
            this.bigText.Text = "ERROR!";
            // 
            // headerText
            // 
            this.headerText.AutoSize = true;
            this.headerText.Dock = System.Windows.Forms.DockStyle.Top;
            this.headerText.Location = new System.Drawing.Point(192, 16);
            this.headerText.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.headerText.Name = "headerText";
            this.headerText.Size = new System.Drawing.Size(388, 25);
            this.headerText.TabIndex = 1;
            this.headerText.Text = "An error has occured in the application.";
            // 
            // messageText
            // 
            this.messageText.AutoSize = true;
            this.messageText.Dock = System.Windows.Forms.DockStyle.Top;
            this.messageText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.messageText.Location = new System.Drawing.Point(192, 41);
            this.messageText.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.messageText.Name = "messageText";
            this.messageText.Size = new System.Drawing.Size(287, 26);
            this.messageText.TabIndex = 2;
            this.messageText.Text = "Error message goes here.";
            this.messageText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // okButton
            // 
            this.okButton.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(128)))));
            this.okButton.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.okButton.Location = new System.Drawing.Point(192, 521);
            this.okButton.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(776, 61);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = false;
            this.okButton.Click += new System.EventHandler(this.OnOkClicked);
            // 
            // detailsText
            // 
            this.detailsText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.detailsText.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.detailsText.Location = new System.Drawing.Point(192, 78);
            this.detailsText.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.detailsText.Multiline = true;
            this.detailsText.Name = "detailsText";
            this.detailsText.ReadOnly = true;
            this.detailsText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.detailsText.Size = new System.Drawing.Size(776, 310);
            this.detailsText.TabIndex = 5;
            this.detailsText.Text = "No additional info.";
            this.detailsText.WordWrap = false;
            // 
            // spacer
            // 
            this.spacer.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.spacer.Location = new System.Drawing.Point(192, 388);
            this.spacer.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.spacer.Name = "spacer";
            this.spacer.Size = new System.Drawing.Size(776, 11);
            this.spacer.TabIndex = 8;
            // 
            // belowOkSpacer
            // 
            this.belowOkSpacer.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.belowOkSpacer.Location = new System.Drawing.Point(192, 582);
            this.belowOkSpacer.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.belowOkSpacer.Name = "belowOkSpacer";
            this.belowOkSpacer.Size = new System.Drawing.Size(776, 11);
            this.belowOkSpacer.TabIndex = 9;
            // 
            // aboveDetailsSpacer
            // 
            this.aboveDetailsSpacer.Dock = System.Windows.Forms.DockStyle.Top;
            this.aboveDetailsSpacer.Location = new System.Drawing.Point(192, 67);
            this.aboveDetailsSpacer.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.aboveDetailsSpacer.Name = "aboveDetailsSpacer";
            this.aboveDetailsSpacer.Size = new System.Drawing.Size(776, 11);
            this.aboveDetailsSpacer.TabIndex = 10;
            // 
            // logButton
            // 
            this.logButton.BackColor = System.Drawing.SystemColors.Control;
            this.logButton.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.logButton.Location = new System.Drawing.Point(192, 460);
            this.logButton.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.logButton.Name = "logButton";
            this.logButton.Size = new System.Drawing.Size(776, 61);
            this.logButton.TabIndex = 11;
            this.logButton.Text = "Open Log File";
            this.logButton.UseVisualStyleBackColor = false;
            this.logButton.Click += new System.EventHandler(this.OnLogClicked);
            // 
            // noModsBtn
            // 
            this.noModsBtn.BackColor = System.Drawing.SystemColors.Control;
            this.noModsBtn.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.noModsBtn.Location = new System.Drawing.Point(192, 399);
            this.noModsBtn.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.noModsBtn.Name = "noModsBtn";
            this.noModsBtn.Size = new System.Drawing.Size(776, 61);
            this.noModsBtn.TabIndex = 12;
            this.noModsBtn.Text = "Restart Without Mods";
            this.noModsBtn.UseVisualStyleBackColor = false;
            this.noModsBtn.Click += new System.EventHandler(this.OnNoModsClicked);
            // 
            // ErrorBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(984, 609);
            this.Controls.Add(this.detailsText);
            this.Controls.Add(this.spacer);
            this.Controls.Add(this.noModsBtn);
            this.Controls.Add(this.logButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.belowOkSpacer);
            this.Controls.Add(this.aboveDetailsSpacer);
            this.Controls.Add(this.messageText);
            this.Controls.Add(this.headerText);
            this.Controls.Add(this.bigText);
            this.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.Name = "ErrorBox";
            this.Padding = new System.Windows.Forms.Padding(16, 16, 16, 16);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Error!";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

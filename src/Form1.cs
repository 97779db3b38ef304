/*
 * A one-shot uploader form reads a settings file on its first idle tick and then does one of three
 * things: lists photosets to an output file, runs the frob-based authorization, or prepares the
 * upload controls. The settings file is named by m_infile and the output file by m_outfile; both
 * must be set before the message loop goes idle. Button handlers continue whichever flow StartUp
 * enabled, and every handler that reaches the end exits the application. All results go back to
 * the caller as appended text lines in the output file.
 */
using System;
using System.IO;
using System.Windows.Forms;
using FlickrNet;
using System.Globalization;
using System.Collections.Specialized;

namespace Flupr
{
    public class Form1 : System.Windows.Forms.Form
    {
        /* variables */

        private Flickr m_flickr;
        public string m_infile = "";
        public string m_outfile = "";
        public string m_line = "";
        public string m_key = "";
        public string m_secret = "";
        public string m_frob = "";
        public string m_token = "";
        /// <summary>
        /// Each entry is either a plain file path or "lat;lon;path", as taken from the settings
        /// file's upload= lines.
        /// </summary>
        public StringCollection m_upfiles = new StringCollection();
        private Photosets m_sets;
        private bool m_startup;
        /// <summary>
        /// Index into albumcombo: 0 is the "direkt" entry and means no photoset, while n selects
        /// m_sets.PhotosetCollection[n-1].
        /// </summary>
        private int m_albumidx;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button activate;
        private System.Windows.Forms.Button activatedone;
        private System.Windows.Forms.ProgressBar uploadprogress;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox uploadlabel;
        private System.Windows.Forms.ComboBox albumcombo;
        private System.Windows.Forms.Button uploadstart;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.CheckBox isfriends;
        private System.Windows.Forms.CheckBox isfamily;
        private System.Windows.Forms.RadioButton isprivate;
        private System.Windows.Forms.RadioButton ispublic;
        private System.Windows.Forms.TextBox textBox1;

        /* constructor */

        public Form1()
        {
            InitializeComponent();

            m_startup = true;
            m_albumidx = 0;

            // Idle fires repeatedly, so OnIdle uses m_startup to run StartUp only once, after the
            // form is up and the message loop is running.
            System.Windows.Forms.Application.Idle += new EventHandler(OnIdle);
        }

        /* handle idle time */

        private void OnIdle(object sender, System.EventArgs e)
        {
            if (m_startup) {
                // The flag is cleared before StartUp runs, so later idle events do nothing even
                // while StartUp is still executing.
                m_startup = false;
                StartUp();
            }
        }

        /* read parameters */

        public void StartUp()
        {
            StreamReader inputFile = null;
            string line;
            int i;

            try {
                inputFile = new StreamReader(m_infile);

                // Every trimmed line is tested against every key. Substring assumes the key starts
                // the line, so "key=abc" yields "abc".
                while (inputFile.Peek() >= 0) {
                    line = inputFile.ReadLine();
                    line = line.Trim();

                    if (line.Contains("key=")) {
                        m_key = line.Substring(4);
                    }

                    if (line.Contains("secret=")) {
                        m_secret = line.Substring(7);
                    }

                    if (line.Contains("token=")) {
                        m_token = line.Substring(6);
                    }

                    if (line.Contains("upload=")) {
                        m_upfiles.Add(line.Substring(7));
                    }

                    if (line.Contains("#gettoken")) {
                        activate.Enabled = true;
                    }

                    // The token must come from an earlier line of the same file, because the
                    // settings are read in order. Photoset titles are appended as "photoset:Title"
                    // lines before the exit.
                    if (line.Contains("#getsets") && !string.IsNullOrEmpty(m_token)) {
                        Flickr newflickr = new Flickr(m_key, m_secret, m_token);
                        Photosets newsets = newflickr.PhotosetsGetList();

                        for (i = 0; i < newsets.PhotosetCollection.Length; i++) {
                            AddLine(m_outfile, "photoset:" + newsets.PhotosetCollection[i].Title);
                        }

                        Application.Exit();
                    }
                }

                inputFile.Close();
            } catch(Exception ex) {
                // The reader is null if the constructor itself failed, for example on a missing
                // file, so only an opened reader is closed.
                if (inputFile != null) {
                    inputFile.Close();
                }
                System.Windows.Forms.MessageBox.Show("System: " + ex.Message);
                Application.Exit();
            }

            // Upload mode needs at least one upload= line and a token; otherwise the upload
            // controls stay disabled.
            if (m_upfiles.Count > 0 && !string.IsNullOrEmpty(m_token)) {
                try {
                    Flickr newflickr = new Flickr(m_key, m_secret, m_token);
                    m_sets = newflickr.PhotosetsGetList();
                } catch (FlickrException ex) {
                    System.Windows.Forms.MessageBox.Show("Flickr: " + ex.Message);
                    Application.Exit();
                    return;
                }
                // Sets are added in collection order after "direkt", which keeps the combo index
                // one ahead of the photoset index.
                albumcombo.Items.Add("direkt");
                albumcombo.SelectedIndex = 0;
                for (i = 0; i < m_sets.PhotosetCollection.Length; i++) {
                    albumcombo.Items.Add(m_sets.PhotosetCollection[i].Title);
                }
                albumcombo.Enabled = true;
                uploadstart.Enabled = true;
                // Checking ispublic raises ispublic_CheckedChanged, which disables the family and
                // friends boxes.
                ispublic.Checked = true;
            }
        }

        /* append a line to a file */
        public void AddLine(string file, string line)
        {
            // AppendText creates the file if it is absent, so each call adds exactly one line.
            // Failures are shown in a message box and are not rethrown.
            try {
                StreamWriter outputFile = File.AppendText(file);
                outputFile.WriteLine(line);
                outputFile.Close();
            } catch(Exception ex) {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        private void activate_Click(object sender, System.EventArgs e)
        {
            try {
                // This is the first authorization step. The frob is kept in m_frob and the Flickr
                // instance in m_flickr because activatedone_Click needs both.
                m_flickr = new Flickr(m_key, m_secret);
                m_frob = m_flickr.AuthGetFrob();
                string url = m_flickr.AuthCalcUrl(m_frob, AuthLevel.Write);
                // The browser opens the write-permission URL, and the user confirms there before
                // pressing activatedone.
                System.Diagnostics.Process.Start("IExplore.exe", url);
                activate.Enabled = false;
                activatedone.Enabled = true;
            }
            catch (FlickrException ex) {
                System.Windows.Forms.MessageBox.Show("Flickr: " + ex.Message);
                Application.Exit();
            }
        }

        private void activatedone_Click(object sender, System.EventArgs e)
        {
            try {
                // This depends on activate_Click having run first, since m_flickr is only assigned
                // there.
                Auth auth = m_flickr.AuthGetToken(this.m_frob);
                // The token is written as "token=..." so that a later run's StartUp can read it
                // back.
                AddLine(m_outfile, "token=" + auth.Token);
                activatedone.Enabled = false;
                // m_token only ever comes from the settings file; the token just received is not
                // stored in it.
                if (m_upfiles.Count > 0 && !string.IsNullOrEmpty(m_token)) {
                    uploadstart.Enabled = true;
                }
            } catch (FlickrException ex) {
                System.Windows.Forms.MessageBox.Show("Flickr: " + ex.Message);
            }

            Application.Exit();
        }

        private void uploadstart_Click(object sender, System.EventArgs e)
        {
            Flickr newflickr;
            CultureInfo en = new CultureInfo("en-US", false);
            string photoid="";
            string photosetid="";
            string line;

            // With 3 files the bar runs from 1 to 3 and gains one step after each finished upload.
            uploadprogress.Minimum = 1;
            uploadprogress.Maximum = m_upfiles.Count;
            uploadprogress.Step = 1;

            try {
                newflickr = new Flickr(m_key, m_secret, m_token);
                if (m_albumidx > 0) {
                    photosetid = m_sets.PhotosetCollection[m_albumidx-1].PhotosetId;
                }
                for (int i = 0; i < m_upfiles.Count; i++) {
                    // "1.5;2.5;a.jpg" splits into latitude 1.5, longitude 2.5 and path a.jpg. Any
                    // other part count treats the whole entry as the path.
                    string[] items = m_upfiles[i].Split(';');
                    if (items.Length == 3) {
                        uploadlabel.Text = Path.GetFileName(items[2]);
                        string title = Path.GetFileNameWithoutExtension(items[2]);
                        // The loop blocks the UI thread, so Refresh forces the file name to
                        // repaint before the upload starts.
                        uploadlabel.Refresh();
                        // Family and friends flags are only passed when private is selected; with
                        // public both are false.
                        photoid = newflickr.UploadPicture(items[2], title, "", "", ispublic.Checked,
                            isprivate.Checked ? isfamily.Checked : false,
                            isprivate.Checked ? isfriends.Checked : false);
                        // Coordinates are parsed with en-US, so "." is the decimal separator
                        // regardless of the system locale.
                        newflickr.PhotosGeoSetLocation(photoid,
                            double.Parse(items[0], en),
                            double.Parse(items[1], en));
                    } else {
                        uploadlabel.Text = Path.GetFileName(m_upfiles[i]);
                        string title = Path.GetFileNameWithoutExtension(m_upfiles[i]);
                        uploadlabel.Refresh();
                        photoid = newflickr.UploadPicture(m_upfiles[i], title, "", "", ispublic.Checked,
                            isprivate.Checked ? isfamily.Checked : false,
                            isprivate.Checked ? isfriends.Checked : false);
                    }

                    // photosetid stays empty when "direkt" (index 0) is selected, so no photoset
                    // call is made.
                    if (!string.IsNullOrEmpty(photosetid)) {
                        newflickr.PhotosetsAddPhoto(photosetid, photoid);
                    }

                    uploadprogress.PerformStep();
                }

                // This is reached only if every upload succeeded; a FlickrException or a
                // coordinate that is not a number skips the count line.
                line = string.Format("uploads={0:D}", m_upfiles.Count);
                // For 3 files this appends "uploads=3".
                AddLine(m_outfile, line);
            } catch (FlickrException ex) {
                System.Windows.Forms.MessageBox.Show("Flickr: " + ex.Message);
            } catch (FormatException ex) {
                System.Windows.Forms.MessageBox.Show("System: " + ex.Message);
            }

            // The application exits after the upload, whether it succeeded or failed.
            Application.Exit();
        }

        private void albumcombo_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // uploadstart_Click reads this stored index, not the combo itself.
            m_albumidx = albumcombo.SelectedIndex;
        }

        private void ispublic_CheckedChanged(object sender, System.EventArgs e)
        {
            // Public photos ignore family and friends, so both boxes are locked.
            isfamily.Enabled = false;
            isfriends.Enabled = false;
        }

        private void isprivate_CheckedChanged(object sender, System.EventArgs e)
        {
            // The boxes keep their checked state, and that state is sent only while private is
            // selected.
            isfamily.Enabled = true;
            isfriends.Enabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            // The base class is disposed even when disposing is false.
            base.Dispose(disposing);
        }

        /// <summary>
        /// All action controls start disabled, and StartUp or the activation handlers enable them
        /// depending on what the settings file requested.
        /// </summary>
        private void InitializeComponent()
        {
            this.activate = new System.Windows.Forms.Button();
            this.activatedone = new System.Windows.Forms.Button();
            this.uploadprogress = new System.Windows.Forms.ProgressBar();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.isfriends = new System.Windows.Forms.CheckBox();
            this.isfamily = new System.Windows.Forms.CheckBox();
            this.isprivate = new System.Windows.Forms.RadioButton();
            this.ispublic = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.albumcombo = new System.Windows.Forms.ComboBox();
            this.uploadstart = new System.Windows.Forms.Button();
            this.uploadlabel = new System.Windows.Forms.TextBox();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // activate
            // 
            this.activate.Enabled = false;
            this.activate.Location = new System.Drawing.Point(12, 12);
            this.activate.Name = "activate";
            this.activate.Size = new System.Drawing.Size(268, 28);
            this.activate.TabIndex = 0;
            this.activate.Text = "Dieses Programm aktivieren";
            this.activate.UseVisualStyleBackColor = true;
            this.activate.Click += new System.EventHandler(this.activate_Click);
            // 
            // activatedone
            // 
            this.activatedone.Enabled = false;
            this.activatedone.Location = new System.Drawing.Point(12, 51);
            this.activatedone.Name = "activatedone";
            this.activatedone.Size = new System.Drawing.Size(268, 28);
            this.activatedone.TabIndex = 1;
            this.activatedone.Text = "Aktivierung erfolgreich durchgeführt";
            this.activatedone.UseVisualStyleBackColor = true;
            this.activatedone.Click += new System.EventHandler(this.activatedone_Click);
            // 
            // uploadprogress
            // 
            this.uploadprogress.Location = new System.Drawing.Point(6, 139);
            this.uploadprogress.Name = "uploadprogress";
            this.uploadprogress.Size = new System.Drawing.Size(255, 26);
            this.uploadprogress.TabIndex = 8;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.isfriends);
            this.groupBox1.Controls.Add(this.isfamily);
            this.groupBox1.Controls.Add(this.isprivate);
            this.groupBox1.Controls.Add(this.ispublic);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.albumcombo);
            this.groupBox1.Controls.Add(this.uploadstart);
            this.groupBox1.Controls.Add(this.uploadlabel);
            this.groupBox1.Controls.Add(this.uploadprogress);
            this.groupBox1.Location = new System.Drawing.Point(12, 90);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(267, 199);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Upload";
            // 
            // isfriends
            // 
            this.isfriends.AutoSize = true;
            this.isfriends.Enabled = false;
            this.isfriends.Location = new System.Drawing.Point(156, 79);
            this.isfriends.Name = "isfriends";
            this.isfriends.Size = new System.Drawing.Size(83, 21);
            this.isfriends.TabIndex = 6;
            this.isfriends.Text = "Freunde";
            this.isfriends.UseVisualStyleBackColor = true;
            // 
            // isfamily
            // 
            this.isfamily.AutoSize = true;
            this.isfamily.Enabled = false;
            this.isfamily.Location = new System.Drawing.Point(76, 78);
            this.isfamily.Name = "isfamily";
            this.isfamily.Size = new System.Drawing.Size(74, 21);
            this.isfamily.TabIndex = 5;
            this.isfamily.Text = "Familie";
            this.isfamily.UseVisualStyleBackColor = true;
            // 
            // isprivate
            // 
            this.isprivate.AutoSize = true;
            this.isprivate.Location = new System.Drawing.Point(6, 78);
            this.isprivate.Name = "isprivate";
            this.isprivate.Size = new System.Drawing.Size(64, 21);
            this.isprivate.TabIndex = 4;
            this.isprivate.TabStop = true;
            this.isprivate.Text = "privat";
            this.isprivate.UseVisualStyleBackColor = true;
            this.isprivate.CheckedChanged += new System.EventHandler(this.isprivate_CheckedChanged);
            // 
            // ispublic
            // 
            this.ispublic.AutoSize = true;
            this.ispublic.Location = new System.Drawing.Point(6, 51);
            this.ispublic.Name = "ispublic";
            this.ispublic.Size = new System.Drawing.Size(86, 21);
            this.ispublic.TabIndex = 3;
            this.ispublic.TabStop = true;
            this.ispublic.Text = "öffentlich";
            this.ispublic.UseVisualStyleBackColor = true;
            this.ispublic.CheckedChanged += new System.EventHandler(this.ispublic_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(214, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(47, 17);
            this.label1.TabIndex = 6;
            this.label1.Text = "Album";
            // 
            // albumcombo
            // 
            this.albumcombo.Enabled = false;
            this.albumcombo.FormattingEnabled = true;
            this.albumcombo.Location = new System.Drawing.Point(6, 21);
            this.albumcombo.Name = "albumcombo";
            this.albumcombo.Size = new System.Drawing.Size(202, 24);
            this.albumcombo.TabIndex = 2;
            this.albumcombo.SelectedIndexChanged += new System.EventHandler(this.albumcombo_SelectedIndexChanged);
            // 
            // uploadstart
            // 
            this.uploadstart.Enabled = false;
            this.uploadstart.Location = new System.Drawing.Point(6, 105);
            this.uploadstart.Name = "uploadstart";
            this.uploadstart.Size = new System.Drawing.Size(255, 28);
            this.uploadstart.TabIndex = 7;
            this.uploadstart.Text = "Upload starten";
            this.uploadstart.UseVisualStyleBackColor = true;
            this.uploadstart.Click += new System.EventHandler(this.uploadstart_Click);
            // 
            // uploadlabel
            // 
            this.uploadlabel.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.uploadlabel.Enabled = false;
            this.uploadlabel.Location = new System.Drawing.Point(6, 171);
            this.uploadlabel.Name = "uploadlabel";
            this.uploadlabel.ReadOnly = true;
            this.uploadlabel.Size = new System.Drawing.Size(255, 22);
            this.uploadlabel.TabIndex = 9;
            // 
            // textBox1
            // 
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Location = new System.Drawing.Point(12, 295);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(268, 58);
            this.textBox1.TabIndex = 4;
            this.textBox1.Text = "Dieses Produkt verwendet die Flickr API, ist jedoch nicht von Flickr zugelassen o" +
    "der lizenziert.";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 373);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.activatedone);
            this.Controls.Add(this.activate);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.Text = "Flupr";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}

/*
 * Drives Form1 end to end against a Flickr account kept in a fresh temporary folder that
 * FLICKR_ACCOUNT points at. Each test seeds album or photo files, then Run writes the parameter
 * file, runs Form1 on its own STA thread, applies an action at the first idle and returns the
 * output file's text. A timer closes every other open form and records its text in m_messages,
 * which the error test checks for exactly one message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Flupr.Tests
{
    public class Form1Tests
    {
        /* variables */

        private string m_account = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string m_outfile;
        private List<string> m_messages = new List<string>();

        /* a new, empty account for each test */

        public Form1Tests()
        {
            Directory.CreateDirectory(Path.Combine(m_account, "sets"));
            // Must precede creating Form1, because the Flickr class reads this variable in its
            // field initializer.
            Environment.SetEnvironmentVariable("FLICKR_ACCOUNT", m_account);
            m_outfile = Path.Combine(m_account, "out.txt");
        }

        /* start Form1 with a parameter file as Program does, let act use it, return the output */

        private string Run(string parameters, Action<Form1> act)
        {
            // An exception on the form thread would not fail the test by itself, so it is kept
            // here and rethrown after Join.
            Exception error = null;
            // Each run has a thread of its own, so the quit that Application.Exit posts can't
            // end the next run's message box early.
            Thread thread = new Thread(() => {
                try {
                    Show(parameters, act);
                } catch (Exception ex) {
                    error = ex;
                }
            });

            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // Background, so a form that never closes does not keep the process alive after the
            // 30-second Join gives up.
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(30000), "Form1 did not end");
            if (error != null) {
                throw error;
            }
            // An empty string when Form1 never created the output file, which the error test
            // expects.
            return File.Exists(m_outfile) ? File.ReadAllText(m_outfile) : "";
        }

        private void Show(string parameters, Action<Form1> act)
        {
            Form1 form = new Form1();
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();

            form.m_infile = Path.Combine(m_account, "in.txt");
            form.m_outfile = m_outfile;
            // With null there is no in.txt, so start-up cannot read it; the error test expects one
            // "System: " message then.
            if (parameters != null) {
                File.WriteAllText(form.m_infile, parameters);
            }
            // A message box blocks until it is closed, so the timer notes and closes it, a second
            // later: time enough for a start-up that runs twice to open a second box first.
            closer.Interval = 1000;
            closer.Tick += (sender, e) => {
                // ToList copies the list first, so closing boxes does not change OpenForms during
                // the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList()) {
                    m_messages.Add((string)box.GetType().GetField("msgbox_text",
                        BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            closer.Start();
            // Form1 reads the parameter file at the first idle; act runs right after that.
            EventHandler once = null;
            once = (sender, e) => {
                // Unsubscribing first makes act run once, not at every later idle.
                Application.Idle -= once;
                act(form);
            };
            Application.Idle += once;
            Application.Run(form);
            closer.Dispose();
        }

        private static T Find<T>(Form1 form, string name) where T : Control
        {
            // Searches nested controls too; an unknown name throws on [0].
            return (T)form.Controls.Find(name, true)[0];
        }

        private string Seed(string name, string text)
        {
            // The name is relative to the account, e.g. "sets/1.txt"; only the sets folder exists
            // beforehand.
            string path = Path.Combine(m_account, name);
            File.WriteAllText(path, text);
            return path;
        }

        /* jobs */

        [Fact]
        public void GetSetsWritesOneLinePerAlbum()
        {
            Seed("sets/1.txt", "Berge\n");
            // An album file is its title, then one photo id a line.
            Seed("sets/2.txt", "Urlaub\n3\n");

            string output = Run("key=k\nsecret=s\ntoken=t\n#getsets\n", form => { });

            // Albums come sorted by id length, then ordinally, so 1 (Berge) precedes 2 (Urlaub).
            Assert.Equal("photoset:Berge\nphotoset:Urlaub\n", output.Replace("\r", ""));
        }

        [Fact]
        public void UploadPutsPhotosIntoTheChosenAlbum()
        {
            Seed("sets/1.txt", "Berge\n");
            Seed("sets/2.txt", "Urlaub\n");
            string first = Seed("a.jpg", "jpeg");
            string second = Seed("b.jpg", "jpeg");

            // The second upload line prefixes latitude and longitude, which end up in
            // photos/2.txt.
            string output = Run("key=k\nsecret=s\ntoken=t\nupload=" + first + "\nupload=48.1;11.5;" + second + "\n", form => {
                // The assertions below expect index 2 to reach album 2.
                Find<ComboBox>(form, "albumcombo").SelectedIndex = 2;
                Find<RadioButton>(form, "isprivate").Checked = true;
                Find<CheckBox>(form, "isfamily").Checked = true;
                Find<Button>(form, "uploadstart").PerformClick();
            });

            Assert.Equal("uploads=2", output.Trim());
            // Photo ids 1 and 2, as UploadPicture takes the lowest free number from 1.
            Assert.Equal(new[] { "Urlaub", "1", "2" }, File.ReadAllLines(Path.Combine(m_account, "sets/2.txt")));
            Assert.Equal(new[] { "title=a", "description=", "tags=", "ispublic=0", "isfamily=1", "isfriend=0" },
                File.ReadAllLines(Path.Combine(m_account, "photos/1.txt")));
            Assert.Equal(new[] { "title=b", "description=", "tags=", "ispublic=0", "isfamily=1", "isfriend=0",
                "latitude=48.1", "longitude=11.5" }, File.ReadAllLines(Path.Combine(m_account, "photos/2.txt")));
        }

        [Fact]
        public void ActivationWritesOneToken()
        {
            string output = Run("key=k\nsecret=s\n#gettoken\n", form => {
                Find<Button>(form, "activate").PerformClick();
                Find<Button>(form, "activatedone").PerformClick();
            });

            // The token is a GUID in "N" form, 32 hex characters, so it matches \w+.
            Assert.Matches("^token=\\w+$", output.Trim());
        }

        /* error paths: one message each, and nothing written */

        [Fact]
        public void ErrorsShowOneMessageAndWriteNothing()
        {
            Assert.Equal("", Run(null, form => { }));
            Assert.StartsWith("System: ", Assert.Single(m_messages));

            m_messages.Clear();
            // The file is missing, so the copy fails and surfaces as a FlickrException.
            Assert.Equal("", Run("key=k\nsecret=s\ntoken=t\nupload=" + Path.Combine(m_account, "none.jpg") + "\n",
                form => Find<Button>(form, "uploadstart").PerformClick()));
            Assert.StartsWith("Flickr: ", Assert.Single(m_messages));

            m_messages.Clear();
            // Without a key line, every Flickr call throws "Invalid API Key".
            Assert.Equal("", Run("secret=s\ntoken=t\nupload=" + Seed("a.jpg", "jpeg") + "\n", form => { }));
            Assert.Equal("Flickr: Invalid API Key", Assert.Single(m_messages));

            m_messages.Clear();
            // Activation fails at its first Flickr call, for lack of a key.
            Assert.Equal("", Run("secret=s\n#gettoken\n", form => Find<Button>(form, "activate").PerformClick()));
            Assert.Equal("Flickr: Invalid API Key", Assert.Single(m_messages));
        }
    }
}

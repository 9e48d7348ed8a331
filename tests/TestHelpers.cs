using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs form code on one lasting UI thread (Mono ties each window to the thread that made it)
    /// and answers the modal dialogs that the code opens.
    /// </summary>
    public static class Ui
    {
        private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        static Ui()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action action in _queue.GetConsumingEnumerable())
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    action();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            _queue.Add(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            Assert.True(done.Wait(TimeSpan.FromMinutes(1)), "the UI thread did not finish in time");
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>Once a form of type T is open, runs act on it (from inside its modal loop).</summary>
        public static void WhenShown<T>(Action<T> act) where T : Form
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is T && form.Visible)
                    {
                        timer.Stop();
                        timer.Dispose();
                        act((T)form);
                        return;
                    }
                }
            };
            timer.Start();
        }

        /// <summary>Raises Click as a mouse click does (CustomButton can't be selected, so
        /// PerformClick would do nothing).</summary>
        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { EventArgs.Empty });
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }
    }

    /// <summary>
    /// Points ApplicationData and LocalApplicationData at a fresh temporary folder, so no test
    /// touches a real profile, licence or usage log.
    /// </summary>
    public static class Sandbox
    {
        public static string New()
        {
            string root = Path.Combine(Path.GetTempPath(), "tsh-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            return root;
        }

        public static string UsageLogFile()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TransferSkypeHistory", "diagnostics.log");
        }

        public static string UsageLogLine()
        {
            return File.ReadAllLines(UsageLogFile())[0];
        }

        /// <summary>Makes a desktop profile's main.db holding content; returns its path.</summary>
        public static string Profile(string login, string content)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Skype", login);
            Directory.CreateDirectory(folder);
            string db = Path.Combine(folder, "main.db");
            File.WriteAllText(db, content);
            return db;
        }
    }
}

/*
 * Test helpers that drive the app's WinForms window from xUnit tests. They clear files saved
 * beside the exe, open a MainForm and pump messages until it holds a sampled Snapshot, and reach
 * private fields, properties and methods through reflection. WithDialogs answers modal dialogs
 * from a timer that keeps ticking inside each dialog's own message loop, while Press and Click
 * imitate user input.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PcLoadNavigator.Tests
{
    /// <summary>Opens the program's window as Program does, and reaches the parts a user clicks.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Covers public and private, instance and static members, so Get and Call reach internals
        /// the form does not expose.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Removes what earlier tests saved beside the exe (settings, history, logs, quota cache).</summary>
        public static void FreshRoot()
        {
            Storage.EnsureRoot();
            // Only top-level files are removed; of the subfolders, only the daily log folder is
            // deleted, by the next line, together with its contents.
            foreach (string f in Directory.GetFiles(Storage.Root)) File.Delete(f);
            if (Directory.Exists(DailyLog.FolderPath)) Directory.Delete(DailyLog.FolderPath, true);
        }

        /// <summary>The normal start's window (settings.txt, sampling, tray), shown and sampled once, then closed as a user closes it.</summary>
        public static void Live(Action<MainForm> body)
        {
            Theme.Initialize(null);
            MainForm form = new MainForm(AppSettings.Load(), false);
            try
            {
                form.Show();
                // Waits, under Pump's timeout, until the form's private current field holds a
                // Snapshot, so body sees sampled data.
                Pump(() => Get<Snapshot>(form, "current") != null);
                body(form);
            }
            finally
            {
                // Skips Close when body has already disposed the form.
                if (!form.IsDisposed) form.Close();
            }
        }

        /// <summary>The folder of a stand-in in stubs/.</summary>
        public static string Stub(string name)
        {
            string dir = Storage.AppDir;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", name);
        }

        public static string TempDir()
        {
            // The GUID in "N" format (32 hex digits, no dashes) makes each folder name unique;
            // nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "pcln-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs body with PATH changed, and puts PATH back.</summary>
        public static void WithPath(string path, Action body)
        {
            string saved = Environment.GetEnvironmentVariable("PATH");
            // PATH is process-wide, so everything in the process sees the change until the finally
            // restores it.
            Environment.SetEnvironmentVariable("PATH", path);
            try { body(); }
            finally { Environment.SetEnvironmentVariable("PATH", saved); }
        }

        /// <summary>
        /// Checks until, then runs DoEvents and sleeps 20 ms before checking again; Assert fails
        /// the test once timeoutMs has passed.
        /// </summary>
        public static void Pump(Func<bool> until, int timeoutMs = 15000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMs, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        public static T Get<T>(object target, string name)
        {
            // A Type target selects a static member, read with a null instance.
            Type type = target as Type ?? target.GetType();
            FieldInfo f = type.GetField(name, Any);
            if (f != null) return (T)f.GetValue(target is Type ? null : target);
            // Falls back to a property when no field has this name.
            return (T)type.GetProperty(name, Any).GetValue(target is Type ? null : target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // Unwraps TargetInvocationException so tests see the exception the method itself
            // threw.
            try { return target.GetType().GetMethod(name, Any).Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static Button FindButton(Control root, string text)
        {
            // Depth-first: a control is checked before its children, and the first match in
            // Controls order wins.
            foreach (Control c in root.Controls)
            {
                if (c is Button b && b.Text == text) return b;
                Button inner = FindButton(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        public static T Find<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) return t;
                T inner = Find<T>(c);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>Runs open (which shows a modal dialog) and hands each dialog that appears to answer, in turn.</summary>
        public static void WithDialogs(Action open, params Action<Form>[] answers)
        {
            int next = 0;
            Exception failure = null;
            Form seen = null;
            // A WinForms Timer ticks on the UI thread, and the modal dialog's message loop keeps
            // dispatching it while open() blocks.
            Timer timer = new Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                Form top = null;
                foreach (Form f in Application.OpenForms)
                    if (f.Modal && f.Visible) top = f;
                // seen stops one dialog from being answered on several ticks.
                if (top == null || top == seen) return;
                seen = top;
                try
                {
                    // Dialogs beyond the given answers are closed unanswered.
                    if (next < answers.Length) answers[next++](top);
                    else top.Close();
                }
                catch (Exception ex)
                {
                    // Keeps only the first failure and closes the dialog so open() can return.
                    failure = failure ?? ex;
                    top.Close();
                }
            };
            timer.Start();
            try { open(); }
            finally { timer.Stop(); timer.Dispose(); }
            if (failure != null) throw failure;
            // With two answers but only one dialog shown, next stays at 1 and this fails.
            Assert.Equal(answers.Length, next);
        }

        /// <summary>Presses the message box button that gives result.</summary>
        public static void Press(Form box, DialogResult result)
        {
            foreach (Control c in box.Controls)
                if (c is Button b && b.DialogResult == result) { b.PerformClick(); return; }
            box.DialogResult = result;
        }

        public static void Click(Control control, Point at)
        {
            // Calls the protected OnMouseDown through reflection: one left press at the point,
            // with no mouse-up.
            Call(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
        }
    }
}

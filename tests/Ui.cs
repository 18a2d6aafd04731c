using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The programs keep static state (Form2.Instance, Cef, the download history): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs window code the way the programs do: on a UI thread of its own, with modal windows
    /// answered by a timer on that thread.
    /// </summary>
    internal static class Ui
    {
        [ThreadStatic] private static Exception answerFailure;

        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            Thread t = new Thread(() =>
            {
                foreach (Action a in work.GetConsumingEnumerable()) a();
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Runs body on the one UI thread of the test run (Mono marshals WinForms' synchronization
        /// context to the first UI thread, as a program's main thread), closes the windows it left
        /// and rethrows its failure.
        /// </summary>
        public static void Run(Action body)
        {
            Exception failure = null;
            ManualResetEventSlim finished = new ManualResetEventSlim();
            work.Add(() =>
            {
                answerFailure = null;
                try
                {
                    body();
                    failure = answerFailure;
                }
                catch (Exception e) { failure = e; }
                finally
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        try { f.Close(); f.Dispose(); } catch { }
                    }
                    finished.Set();
                }
            });
            if (!finished.Wait(TimeSpan.FromSeconds(120))) throw new TimeoutException("the UI thread did not finish");
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Pumps this thread's messages until done() holds.</summary>
        public static void WaitFor(Func<bool> done, string what, int seconds = 30)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("waited in vain for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Until disposed, offers each shown window to act, which returns true once it has dealt
        /// with it (usually closed it); this is how a test answers modal dialogs and message boxes.
        /// A failure inside act closes the window and fails the test at the end of Run.
        /// </summary>
        public static IDisposable Answer(Func<Form, bool> act)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            HashSet<Form> done = new HashSet<Form>();
            bool stopped = false;
            timer.Tick += delegate
            {
                timer.Stop();
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !done.Contains(f)).ToList())
                {
                    try { if (act(f)) done.Add(f); }
                    catch (Exception e)
                    {
                        answerFailure = answerFailure ?? e;
                        done.Add(f);
                        f.Close();
                    }
                }
                if (!stopped) timer.Start();
            };
            timer.Start();
            return new Stopper(() => { stopped = true; timer.Dispose(); });
        }

        /// <summary>Closes each message box that opens and records its text.</summary>
        public static IDisposable RecordMessages(List<string> texts)
        {
            return Answer(f =>
            {
                string text = MessageText(f);
                if (text == null) return false;
                texts.Add(text);
                f.Close();
                return true;
            });
        }

        /// <summary>The text of a Mono message box window, or null for any other window.</summary>
        public static string MessageText(Form f)
        {
            FieldInfo field = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? null : (string)field.GetValue(f);
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        public static Button ButtonOf(Control root, string text)
        {
            return All<Button>(root).Single(b => b.Text == text);
        }

        public static IEnumerable<T> Open<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().Where(f => f.Visible).ToList();
        }

        /// <summary>Raises a protected event method (OnKeyDown, OnMouseUp, ...) as input would.</summary>
        public static void Raise(Control target, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { e });
        }

        private sealed class Stopper : IDisposable
        {
            private readonly Action stop;
            public Stopper(Action stop) { this.stop = stop; }
            public void Dispose() { stop(); }
        }
    }
}

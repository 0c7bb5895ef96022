/*
 * Drives the application's window in-process for tests. Each FormDriver queues a call to the
 * program's Main on one shared STA thread, waits for the window to appear, then marshals every
 * later step onto it with Invoke. The window is found as the first entry of Application.OpenForms,
 * so only one may be open at a time, which is why test parallelization is turned off.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace xr_flash_tool.Tests
{
    //
    // Starts the window as the program does, through Program.Main, and runs
    // what a test does to it on its thread. Every window runs on one STA
    // thread: Mono's WindowsFormsSynchronizationContext, which hands
    // BackgroundWorker's completion back, posts to the first UI thread only.
    //
    sealed class FormDriver : IDisposable
    {
        private static readonly BlockingCollection<Action> starts = new BlockingCollection<Action>();
        private readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        public readonly Form Form;

        static FormDriver()
        {
            var thread = new Thread(() =>
            {
                // Starts run one after another: the next queued Main is invoked only when the
                // previous call has returned.
                foreach (Action start in starts.GetConsumingEnumerable())
                    start();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        public FormDriver()
        {
            MethodInfo main = typeof(xr_flash_tool).Assembly.GetType("xr_flash_tool.Program")
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            starts.Add(() =>
            {
                try
                {
                    // Main is non-public and is called with no arguments; closed is set even if it
                    // throws, so Dispose does not wait out its timeout.
                    main.Invoke(null, null);
                }
                finally
                {
                    closed.Set();
                }
            });
            // Polls every 50 ms, for up to 20 s, until the first open form exists and has a
            // handle, which Invoke needs.
            for (int waited = 0; Form == null || !Form.IsHandleCreated; waited += 50)
            {
                Assert.True(waited < 20000, "the window did not open");
                Thread.Sleep(50);
                Form = Application.OpenForms.Cast<Form>().FirstOrDefault();
            }
        }

        public T Do<T>(Func<T> action)
        {
            // Invoke runs the delegate on the window's thread and blocks until it returns, handing
            // its result back to the test thread.
            return (T)Form.Invoke(action);
        }

        public T Find<T>(string name) where T : Control
        {
            // Searches all nested controls; Single throws unless exactly one control has the name.
            return (T)Form.Controls.Find(name, true).Single();
        }

        public string Log
        {
            get { return Do(() => Find<RichTextBox>("richTextBox_message").Text); }
        }

        // what a drop of one file on the window raises
        public void Drop(string path)
        {
            // OnDragDrop is protected, so it is called through reflection with the arguments a
            // drop of a single file carries, with no OS drag loop involved.
            MethodInfo onDragDrop = typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic);
            var args = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0,
                DragDropEffects.Link, DragDropEffects.Link);
            Do(() => onDragDrop.Invoke(Form, new object[] { args }));
        }

        public string WaitForLog(string text, int timeoutMs)
        {
            string log = Log;
            // Returns the last text read even after the timeout; the caller asserts on it.
            for (int waited = 0; !log.Contains(text) && waited < timeoutMs; waited += 100)
            {
                Thread.Sleep(100);
                log = Log;
            }
            return log;
        }

        public void Dispose()
        {
            Do(() => { Form.Close(); return 0; });
            // After the window closes, waits up to 10 s for Main to return.
            closed.Wait(10000);
        }
    }
}

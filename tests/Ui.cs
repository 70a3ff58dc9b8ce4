using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskProbe.Tests
{
    // Starts DiskProbe as its command line does, on a thread of its own, and reaches into the
    // running window.
    internal sealed class Ui : IDisposable
    {
        public MainForm Form { get; private set; }
        private readonly Thread _thread;

        public Ui(params string[] args)
        {
            // Parse reports a bad command line through error, so an empty string means the
            // arguments were accepted.
            var opt = Program.Parse(args, out string error);
            Assert.Equal("", error);
            var ready = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                Form = new MainForm(opt);
                Form.Shown += (_, _) => ready.Set();
                Application.Run(Form);
            });
            // Windows Forms needs a single-threaded apartment for its window and message loop.
            _thread.SetApartmentState(ApartmentState.STA);
            // A background thread keeps a window that never closes from holding the test process
            // open.
            _thread.IsBackground = true;
            _thread.Start();
            // Form is set only on the window's thread, so it is read only after Shown has fired.
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "the window did not come up");
        }

        // A key pressed in the window, through its own handling of keys.
        public static void Key(Form form, Keys key)
        {
            var msg = Message.Create(form.Handle, 0x0100, (IntPtr)(int)key, IntPtr.Zero);
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // ProcessDialogKey is tried only when ProcessCmdKey has not handled the key, the order
            // the window itself uses.
            if (!(bool)form.GetType().GetMethod("ProcessCmdKey", flags).Invoke(form, new object[] { msg, key }))
                typeof(Form).GetMethod("ProcessDialogKey", flags).Invoke(form, new object[] { key });
        }

        public T On<T>(Func<T> f) => (T)Form.Invoke(f);

        public void On(Action a) => Form.Invoke(a);

        /// <summary>
        /// Reads a private field by its name, so renaming that field breaks the tests that use
        /// this.
        /// </summary>
        public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public string Log => On(() => Field<TextBox>("_log").Text);

        // Waits, polling on the window's own thread, until the condition holds; false when it never did.
        public bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                // Invoke would fail once the window is gone, so the condition is checked one last
                // time on this thread.
                if (Closed) return condition();
                if (On(condition)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        // True once the window has closed itself and its message loop has ended.
        public bool Closed => !_thread.IsAlive;

        /// <summary>
        /// False when the message loop is still running after the given time.
        /// </summary>
        public bool WaitClosed(int seconds = 120) => _thread.Join(TimeSpan.FromSeconds(seconds));

        public void Dispose()
        {
            // BeginInvoke does not wait, so a busy window cannot block Dispose.
            // InvalidOperationException covers a window that closes between the check and the
            // call.
            if (!Closed) { try { Form.BeginInvoke(new Action(() => { Form.Close(); Application.ExitThread(); })); } catch (InvalidOperationException) { } }
            _thread.Join(TimeSpan.FromSeconds(30));
        }
    }
}

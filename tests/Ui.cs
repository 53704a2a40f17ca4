using System;
using System.Threading;
using System.Windows.Forms;

namespace LorveLix.Tests {
    // One STA thread with a message loop for every window the tests open, as the program has.
    internal static class Ui {
        static Control marshal;

        static Ui() {
            ManualResetEvent ready = new ManualResetEvent(false);
            // The thread fills a local: touching a static of Ui there would wait for this constructor.
            Control c = null;
            Thread t = new Thread(() => {
                c = new Control();
                c.CreateControl();
                ready.Set();
                Application.Run();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            ready.WaitOne();
            marshal = c;
        }

        public static void Run(Action a) {
            Exception err = null;
            marshal.Invoke(new MethodInvoker(() => { try { a(); } catch (Exception ex) { err = ex; } }));
            if (err != null) throw new Exception("on the UI thread: " + err.Message, err);
        }

        public static T Get<T>(Func<T> f) {
            T r = default(T);
            Run(() => r = f());
            return r;
        }

        // Polls cond on the UI thread while its loop runs; false when time runs out.
        public static bool WaitFor(Func<bool> cond, int ms) {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) {
                if (Get(cond)) { return true; }
                Thread.Sleep(100);
            }
            return Get(cond);
        }
    }
}

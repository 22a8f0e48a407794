/*
 * Exercises helpers from Winify and Toasts that touch Windows features: the Run registry value for
 * starting at logon, the machine GUID, restored form bounds, mouse shake detection, idle
 * detection, embedded resources, retried opens of locked files, and running calls on a form's UI
 * thread. The class comment places them under Mono, with a registry stub, Xvfb and a user32 stub.
 * The idle test also starts the xdotool program to move the pointer. Shake counts are measured
 * through the Shakes and Stroke helpers, which drive the real cursor position.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Toasts.Utilities;
using Winify.Utilities;
using Xunit;

namespace Winify.Tests
{
    /// <summary>
    /// Winify's and Toasts' Windows helpers under Mono: the registry of stubs/registry, Windows Forms
    /// and the pointer under Xvfb, idle time through stubs/user32.
    /// </summary>
    public class WindowsHelpersTests
    {
        [Fact]
        public void LaunchOnBootWritesAndRemovesTheRunValue()
        {
            Assert.True(Miscellaneous.LaunchOnBootSet(true));
            Assert.True(Miscellaneous.LaunchOnBootGet());
            using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The value is named after the assembly, under the current user's Run key.
                Assert.NotNull(run.GetValue(Constants.AssemblyName));
            }

            Assert.True(Miscellaneous.LaunchOnBootSet(false));
            Assert.False(Miscellaneous.LaunchOnBootGet());
            // Removing a value that is already gone still returns true.
            Assert.True(Miscellaneous.LaunchOnBootSet(false));
        }

        [Fact]
        public void MachineGuidIsTheCryptographyValue()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                Assert.Equal(key.GetValue("MachineGuid"), Miscellaneous.GetMachineGuid());
            }
        }

        [Fact]
        public void WindowStateComesBackForAFormOfTheSameName()
        {
            // A random name keeps state saved by earlier runs from applying to this form.
            var name = "Tracked" + Guid.NewGuid().ToString("N");
            var form = new Form { Name = name };
            WindowState.FormTracker.Track(form);
            form.Show();
            form.SetBounds(120, 80, 320, 240);
            var (left, top, width, height) = (form.Left, form.Top, form.Width, form.Height);
            // The tracked form is closed before a second form with the same name calls Track, and
            // that second form must receive the first form's bounds and a Normal state.
            form.Close();

            var again = new Form { Name = name };
            WindowState.FormTracker.Track(again);

            Assert.Equal((left, top, width, height, FormWindowState.Normal),
                (again.Left, again.Top, again.Width, again.Height, again.WindowState));
        }

        /// <summary>
        /// Moves the pointer along y=200 in ten equal steps spread over the given time; from 100 to
        /// 400 in 150 ms, it moves 30 px every 15 ms, with integer division.
        /// </summary>
        static void Stroke(int from, int to, int milliseconds)
        {
            const int steps = 10;
            for (var step = 1; step <= steps; step++)
            {
                Cursor.Position = new Point(from + (to - from) * step / steps, 200);
                Thread.Sleep(milliseconds / steps);
            }
        }

        /// <summary>
        /// Counts ShakeDetected events over strokes that alternate between x=100 and 100 plus
        /// travel, with 100 ms pauses around the strokes inside the detector's lifetime.
        /// </summary>
        static int Shakes(int strokes, int travel, int milliseconds)
        {
            var shakes = 0;
            Cursor.Position = new Point(100, 200);
            using (var detector = new GlobalShakeDetector())
            {
                // Interlocked is used because the event may fire on a thread other than this one.
                detector.ShakeDetected += (sender, e) => Interlocked.Increment(ref shakes);
                Thread.Sleep(100);
                for (var stroke = 0; stroke < strokes; stroke++)
                {
                    Stroke(stroke % 2 == 0 ? 100 : 100 + travel, stroke % 2 == 0 ? 100 + travel : 100, milliseconds);
                }

                Thread.Sleep(100);
            }

            return shakes;
        }

        [Fact]
        public void ShakeNeedsFiveLongQuickStrokesAndCoolsDown()
        {
            // Six and eleven quick 300 px strokes each give a single shake, so extra strokes are
            // not counted again; 600 ms strokes are too slow and 120 px strokes too short.
            Assert.Equal(1, Shakes(6, 300, 150));
            Assert.Equal(1, Shakes(11, 300, 150));
            Assert.Equal(0, Shakes(6, 300, 600));
            Assert.Equal(0, Shakes(6, 120, 150));
        }

        [Fact]
        public async Task IdleAfterTheTimeoutAndBusyAfterInput()
        {
            // A second argument as large as the timeout is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new IdleTimeout(TimeSpan.FromMilliseconds(250), 250));
            var idle = new SemaphoreSlim(0);
            var busy = new SemaphoreSlim(0);
            using (var idleTimeout = new IdleTimeout(TimeSpan.FromMilliseconds(400), 100))
            {
                idleTimeout.Idle += (sender, e) => idle.Release();
                idleTimeout.Busy += (sender, e) => busy.Release();

                // With no input, Idle must fire within 10 s under the 400 ms timeout.
                Assert.True(await idle.WaitAsync(TimeSpan.FromSeconds(10)));
                Process.Start("xdotool", "mousemove_relative 3 3").WaitForExit();
                // Empties the busy semaphore without blocking, so the wait below needs a Busy
                // raised after this point.
                while (busy.CurrentCount > 0 && busy.Wait(0)) { }
                Assert.True(await busy.WaitAsync(TimeSpan.FromSeconds(2)));
            }
        }

        [Fact]
        public async Task EmbeddedIconLoadsAndUnknownResourceIsNull()
        {
            var bytes = await Miscellaneous.LoadResource("Winify.Resources.Icon.png");

            // 0x89 is the first byte of the PNG file signature.
            Assert.Equal(0x89, bytes[0]);
            using (var icon = await Miscellaneous.CreateIconFromResource("Winify.Resources.Icon.png"))
            {
                Assert.Equal(32, icon.Width);
            }

            // An unknown resource name gives null rather than an exception.
            Assert.Null(await Miscellaneous.LoadResource("Winify.Resources.Missing.png"));
        }

        [Fact]
        public async Task LockedFileOpensOnceReleasedAndTimesOutOtherwise()
        {
            var file = Path.GetTempFileName();
            // FileShare.None holds the file exclusively; the continuation releases it after 300
            // ms, well inside the 5000 ms given as the last argument, while the helper retries
            // with the 50 passed before it.
            var holder = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            _ = Task.Delay(300).ContinueWith(_ => holder.Dispose());
            using (Miscellaneous.GetFileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, CancellationToken.None, 50, 5000)) { }

            holder = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            _ = Task.Delay(300).ContinueWith(_ => holder.Dispose());
            using (await Miscellaneous.GetFileStreamAsync(file, FileMode.Open, FileAccess.Read, FileShare.Read, CancellationToken.None, 50, 5000)) { }

            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // The file stays held for the whole call, so with only 300 ms allowed both
                // variants give up with TimeoutException.
                Assert.Throws<TimeoutException>(() => Miscellaneous.GetFileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, CancellationToken.None, 50, 300));
                await Assert.ThrowsAsync<TimeoutException>(() => Miscellaneous.GetFileStreamAsync(file, FileMode.Open, FileAccess.Read, FileShare.Read, CancellationToken.None, 50, 300));
            }

            var missing = Path.Combine(file + ".folder", "file");
            var watch = Stopwatch.StartNew();
            // A missing folder is not retried: the exception surfaces at once, and the 1000 ms
            // check below confirms this for both calls.
            Assert.Throws<DirectoryNotFoundException>(() => Miscellaneous.GetFileStream(missing, FileMode.Open, FileAccess.Read, FileShare.Read, CancellationToken.None, 50, 5000));
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Miscellaneous.GetFileStreamAsync(missing, FileMode.Open, FileAccess.Read, FileShare.Read, CancellationToken.None, 50, 5000));
            Assert.True(watch.ElapsedMilliseconds < 1000);
        }

        [Fact]
        public void InvokeIfRequiredRunsOnTheUiThreadAndDoubleBufferedIsSet()
        {
            Form form = null;
            var shown = new ManualResetEventSlim();
            // The form runs its own message loop on an STA thread, so calls made from the test
            // thread have to be marshalled onto it.
            var ui = new Thread(() =>
            {
                form = new Form();
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Waiting for Shown ensures the form's handle exists before Invoke is used on it.
            Assert.True(shown.Wait(TimeSpan.FromSeconds(10)));

            var ranOn = new BlockingCollection<int>();
            // Called from the test thread, both helpers must run the action on the UI thread; a
            // BlockingCollection gathers the thread ids because the calls may return before the
            // actions run.
            Miscellaneous.InvokeIfRequired(form, f => ranOn.Add(Thread.CurrentThread.ManagedThreadId));
            Extensions.InvokeIfRequired(form, f => ranOn.Add(Thread.CurrentThread.ManagedThreadId));
            Assert.True(ranOn.TryTake(out var first, 5000));
            Assert.True(ranOn.TryTake(out var second, 5000));
            Assert.Equal((ui.ManagedThreadId, ui.ManagedThreadId), (first, second));

            // Inside Invoke the code is already on the UI thread, so both helpers must run the
            // action directly before returning, which leaves ran at 2.
            var atOnce = (bool)form.Invoke(new Func<bool>(() =>
            {
                var ran = 0;
                Miscellaneous.InvokeIfRequired(form, f => ran++);
                Extensions.InvokeIfRequired(form, f => ran++);
                form.SetDoubleBuffered();
                return ran == 2;
            }));
            Assert.True(atOnce);
            // DoubleBuffered is protected, so it is read through reflection.
            Assert.True((bool)typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form));

            // Closing the form through Invoke ends Application.Run, which lets the UI thread
            // finish before the Join.
            form.Invoke(new Action(form.Close));
            ui.Join(5000);
        }
    }
}

/*
 * Static helpers that share no state: they add or remove a per-user Run registry entry and check
 * for it, force double buffering on controls, load embedded resources and build icons from them,
 * and run actions on a control's UI thread. They also open files with timed retries for one
 * specific IOException and read the machine identifier from the 64-bit registry view. Each call
 * stands alone, so they can be used in any order.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Winify.Utilities
{
    public static class Miscellaneous
    {
        /// <summary>
        /// Writes or removes a value named after the assembly under the current user's Run key,
        /// holding the entry assembly's path. Returns false only when that key cannot be opened.
        /// Removing a value that is not there is not an error, because DeleteValue is told not to
        /// throw.
        /// </summary>
        public static bool LaunchOnBootSet(bool enable)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (key == null)
                {
                    return false;
                }

                if (enable)
                {
                    key.SetValue(Constants.AssemblyName, Assembly.GetEntryAssembly().Location);
                }
                else
                {
                    key.DeleteValue(Constants.AssemblyName, false);
                }

                return true;
            }
        }
    
        /// <summary>
        /// Reports only whether the Run value exists; its stored path is not compared with the
        /// current executable location.
        /// </summary>
        public static bool LaunchOnBootGet()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                return key != null && key.GetValue(Constants.AssemblyName) != null;
            }
        }

       

        public static void SetDoubleBuffered(this Control control)
        {
             // Skipped in a Remote Desktop session, where SystemInformation.TerminalServerSession
             // is true; otherwise reflection sets the protected DoubleBuffered property, which
             // outside code cannot set directly.
             if (!SystemInformation.TerminalServerSession)
             {
                control.GetType().GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(control, true, null);
             }
        }

        /// <summary>
        /// The icon wraps an HICON made from the bitmap; the bitmap is disposed once the HICON exists.
        /// </summary>
        public static async Task<Icon> CreateIconFromResource(string resource)
        {
            using (MemoryStream ms = new MemoryStream(await LoadResource(resource)))
            using (var iconBmp = (Bitmap)Image.FromStream(ms))
            {
                return Icon.FromHandle(iconBmp.GetHicon());
            }
        }

        public static async Task<byte[]> LoadResource(string resource)
        {
            // Reads from the assembly containing this code, not the entry assembly, so the name
            // must be that assembly's full manifest resource name.
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                // A missing resource gives null rather than an exception, so callers must check
                // the result.
                if (stream == null)
                {
                    return null;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    await stream.CopyToAsync(ms);
                    ms.Position = 0;
                    return ms.ToArray();
                }
            }
        }
        /// <summary>
        /// Off the UI thread, BeginInvoke only queues the action and returns at once, so the action
        /// may not have run yet when this returns; on the UI thread it runs synchronously.
        /// </summary>
        public static void InvokeIfRequired<T>(this T control, Action<T> action) where T : Control
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(new MethodInvoker(() => { action(control); }));
            }
            else
            {
                action(control);
            }
        }


        // Method to open a file if the requesting process doesn't own its exlusive lock.
        public static async Task<FileStream> GetFileStreamAsync(string path, FileMode mode, FileAccess access, FileShare share, CancellationToken cancellationToken, int retry = 1000, int timeout = 60000)
        {
            System.Diagnostics.Stopwatch stopWatch = System.Diagnostics.Stopwatch.StartNew();
            // With the defaults (retry 1000, timeout 60000) this makes roughly sixty attempts
            // about a second apart; a token already cancelled skips the loop and ends in the
            // TimeoutException below.
            while (stopWatch.ElapsedMilliseconds < timeout && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    return new FileStream(path, mode, access, share);
                }
                catch (IOException exception)
                {
                    // Only IOExceptions with this one HResult are retried; any other I/O error,
                    // and any non-IO exception, reaches the caller immediately.
                    if (exception.HResult != -2147024864)
                    {
                        throw;
                    }
                }

                // Cancelling during the wait makes Task.Delay throw TaskCanceledException, so
                // cancellation surfaces as an exception rather than as the timeout.
                await Task.Delay(retry, cancellationToken);
            }

            throw new TimeoutException($"Failed to get a access to {path} within {timeout}ms.");
        }

        public static FileStream GetFileStream(string path, FileMode mode, FileAccess access, FileShare share, CancellationToken cancellationToken, int retry = 1000, int timeout = 60000)
        {
            System.Diagnostics.Stopwatch stopWatch = System.Diagnostics.Stopwatch.StartNew();
            while (stopWatch.ElapsedMilliseconds < timeout && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    return new FileStream(path, mode, access, share);
                }
                catch (IOException exception)
                {
                    if (exception.HResult != -2147024864)
                    {
                        throw;
                    }
                }
                // Blocks the calling thread between attempts; Wait throws
                // OperationCanceledException if the token is cancelled during the pause.
                Task.Delay(retry).Wait(cancellationToken);
            }

            throw new TimeoutException($"Failed to get a access to {path} within {timeout}ms.");
        }


        public static string GetMachineGuid()
        {
            const string location = @"SOFTWARE\Microsoft\Cryptography";
            const string name = "MachineGuid";

            // Opening the 64-bit view explicitly makes a 32-bit process read the same key as a
            // 64-bit one, not the redirected 32-bit view.
            using (RegistryKey localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey key = localMachineX64View.OpenSubKey(location))
                {
                    if (key == null)
                    {
                        // A missing key and a missing value are reported with two different
                        // exception types.
                        throw new KeyNotFoundException($"Key Not Found: {location}");
                    }

                    object value = key.GetValue(name);
                    if (value == null)
                    {
                        throw new IndexOutOfRangeException($"Index Not Found: {name}");
                    }

                    return value.ToString();
                }
            }
        }
    }
}

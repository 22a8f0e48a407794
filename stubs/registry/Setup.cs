// Stand-in for the registry keys that every Windows machine has and a new Mono registry lacks:
// HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run, and HKLM\SOFTWARE\Microsoft\Cryptography
// with its MachineGuid value, taken from the Linux machine-id written as a GUID.
// Build and run: mcs -out:stubs/registry/bin/Setup.exe stubs/registry/Setup.cs && mono stubs/registry/bin/Setup.exe
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

static class Setup
{
    static void Main()
    {
        Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Dispose();
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            if (key.GetValue("MachineGuid") == null)
            {
                var machineId = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where(File.Exists)
                    .Select(file => File.ReadAllText(file).Trim()).FirstOrDefault();
                key.SetValue("MachineGuid", (machineId == null ? Guid.NewGuid() : new Guid(machineId)).ToString());
            }

            Console.WriteLine("MachineGuid " + key.GetValue("MachineGuid"));
        }
    }
}

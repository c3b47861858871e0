/*
 * Turns off a one-byte flag at each of two fixed addresses in a running game process, and later
 * writes back the bytes it first saw there. Suppress opens the process and moves each address onto
 * the module's actual load address. It keeps the first byte read per slot for the current process
 * id and writes zero over any nonzero byte. Restore reopens the last process seen, writes the kept
 * bytes back and then forgets them; Dispose calls Restore. The saved bytes and lastProcessId are
 * the only state shared between calls, so Restore has nothing to undo until Suppress has run.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GalreTo
{
    internal sealed class NativeGtaHudSuppressor : IDisposable
    {
        private const int ProcessQueryInformation = 0x0400;
        private const int ProcessVmOperation = 0x0008;
        private const int ProcessVmRead = 0x0010;
        private const int ProcessVmWrite = 0x0020;
        /// <summary>
        /// The table addresses assume the module loads here; subtracting this value turns each one
        /// into an offset from the module base.
        /// </summary>
        private const long GtaDefaultBase = 0x00400000;

        private static readonly long[] GtaHudEnabledAddresses = new[]
        {
            0x00BA6769L,
            0x00A444A0L
        };

        /// <summary>
        /// Indexed in step with GtaHudEnabledAddresses; slot i holds the byte first read at address
        /// i, and hasOriginalValues[i] marks it as set, because zero is a valid saved byte.
        /// </summary>
        private readonly byte[] originalValues = new byte[GtaHudEnabledAddresses.Length];
        private readonly bool[] hasOriginalValues = new bool[GtaHudEnabledAddresses.Length];
        /// <summary>
        /// Zero means nothing is recorded; a change of process id drops the saved bytes, so one
        /// game instance never gets another instance's values.
        /// </summary>
        private int lastProcessId;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(
            IntPtr processHandle,
            IntPtr baseAddress,
            byte[] buffer,
            int size,
            out IntPtr bytesRead);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteProcessMemory(
            IntPtr processHandle,
            IntPtr baseAddress,
            byte[] buffer,
            int size,
            out IntPtr bytesWritten);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public void Suppress(Process gta)
        {
            if (gta == null || gta.HasExited)
            {
                return;
            }

            IntPtr processHandle = OpenProcess(
                ProcessQueryInformation | ProcessVmOperation | ProcessVmRead | ProcessVmWrite,
                false,
                gta.Id);

            if (processHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                long baseAddress = ResolveBase(gta);

                if (lastProcessId != gta.Id)
                {
                    lastProcessId = gta.Id;
                    ClearOriginalValues();
                }

                for (int i = 0; i < GtaHudEnabledAddresses.Length; i++)
                {
                    // With a load base of 0x00500000, 0x00BA6769 - 0x00400000 = 0x007A6769, plus
                    // the base gives 0x00CA6769; at the default base the address is used
                    // unchanged.
                    IntPtr address = new IntPtr(baseAddress + (GtaHudEnabledAddresses[i] - GtaDefaultBase));
                    byte[] value = new byte[1];
                    IntPtr bytesRead;

                    // A failed or short read skips this slot, so any saved byte stays untouched
                    // and nothing is written.
                    if (!ReadProcessMemory(processHandle, address, value, value.Length, out bytesRead) ||
                        bytesRead.ToInt32() != value.Length)
                    {
                        continue;
                    }

                    // Only the first successful read is kept, so later Suppress calls do not
                    // replace the saved byte with the zero this method wrote.
                    if (!hasOriginalValues[i])
                    {
                        originalValues[i] = value[0];
                        hasOriginalValues[i] = true;
                    }

                    // A byte that is already zero needs no write, but it was still saved above, so
                    // Restore will write zero back.
                    if (value[0] == 0)
                    {
                        continue;
                    }

                    byte[] disabled = new byte[] { 0x00 };
                    IntPtr bytesWritten;
                    WriteProcessMemory(processHandle, address, disabled, disabled.Length, out bytesWritten);
                }
            }
            catch
            {
            }
            finally
            {
                CloseHandle(processHandle);
            }
        }

        public void Restore()
        {
            // With nothing recorded there is nothing to undo, so no handle is opened.
            if (lastProcessId == 0 || !HasAnyOriginalValue())
            {
                return;
            }

            IntPtr processHandle = OpenProcess(
                ProcessQueryInformation | ProcessVmOperation | ProcessVmWrite,
                false,
                lastProcessId);

            // Returning here keeps lastProcessId and the saved bytes, so a later Restore can try
            // again.
            if (processHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                // GetProcessById throws if no process has this id; the catch below absorbs it.
                Process gta = Process.GetProcessById(lastProcessId);
                long baseAddress = ResolveBase(gta);

                for (int i = 0; i < GtaHudEnabledAddresses.Length; i++)
                {
                    if (!hasOriginalValues[i])
                    {
                        continue;
                    }

                    IntPtr address = new IntPtr(baseAddress + (GtaHudEnabledAddresses[i] - GtaDefaultBase));
                    byte[] value = new byte[] { originalValues[i] };
                    IntPtr bytesWritten;
                    WriteProcessMemory(processHandle, address, value, value.Length, out bytesWritten);
                }
            }
            catch
            {
                // The game may already be gone.
            }
            finally
            {
                // This runs whether or not the writes happened, so after any Restore that opened a
                // handle the state is reset and a second Restore returns early.
                CloseHandle(processHandle);
                lastProcessId = 0;
                ClearOriginalValues();
            }
        }

        public void Dispose()
        {
            Restore();
        }

        /// <summary>
        /// Returns the main module's load address, or GtaDefaultBase when the module reports a zero
        /// base or reading it throws, as MainModule access can across a 32/64-bit boundary.
        /// </summary>
        private static long ResolveBase(Process gta)
        {
            try
            {
                if (gta.MainModule != null && gta.MainModule.BaseAddress != IntPtr.Zero)
                {
                    return gta.MainModule.BaseAddress.ToInt64();
                }
            }
            catch
            {
            }

            return GtaDefaultBase;
        }

        private bool HasAnyOriginalValue()
        {
            for (int i = 0; i < hasOriginalValues.Length; i++)
            {
                if (hasOriginalValues[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resets both arrays together so a stale byte is never paired with a set flag.
        /// </summary>
        private void ClearOriginalValues()
        {
            for (int i = 0; i < hasOriginalValues.Length; i++)
            {
                hasOriginalValues[i] = false;
                originalValues[i] = 0;
            }
        }
    }
}

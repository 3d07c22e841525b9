/*
 * Acquires a named mutex that is shared across the machine and releases it on Dispose. By default
 * the name is built from the executing assembly's Guid attribute, so all processes of the same
 * assembly contend for one mutex.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace CefSharpShared.Utils
{
    public sealed class SingleGlobalInstance : IDisposable
    {
        public bool _hasHandle = false;

        private Mutex _mutex;

        public SingleGlobalInstance(string mutexId, int timeOut)
        {
            InitMutex(mutexId);
            try
            {
                Wait(timeOut);
            }
            catch
            {
                // If the wait fails, the mutex handle is closed before the exception is rethrown.
                _mutex.Dispose();
                throw;
            }
        }

        public SingleGlobalInstance(int timeOut)
            : this(GenerateMutexIdForThisApp(), timeOut)
        {
        }

        public static string GenerateMutexIdForThisApp()
        {
            // The Global\ prefix puts the name in the machine-wide namespace rather than the
            // session namespace.
            return $@"Global\{AppGuid.Value}";
        }

        private void InitMutex(string mutexId)
        {
            _mutex = new Mutex(false, mutexId);
            // Grants every account full control, so processes running under other users can open
            // the same mutex.
            var allowEveryoneRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                        MutexRights.FullControl,
                                                        AccessControlType.Allow);
            var securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(allowEveryoneRule);
            _mutex.SetAccessControl(securitySettings);
        }

        private void Wait(int timeOut)
        {
            try
            {
                // A negative timeout waits without limit; otherwise the wait is limited to timeOut
                // milliseconds.
                if (timeOut < 0)
                    _hasHandle = _mutex.WaitOne(Timeout.Infinite, false);
                else
                    _hasHandle = _mutex.WaitOne(timeOut, false);

                if (_hasHandle == false)
                    throw new TimeoutException("Timeout waiting for exclusive access on SingleInstance");
            }
            catch (AbandonedMutexException)
            {
                // A mutex left by a process that exited without releasing it is still acquired, so
                // it is counted as held.
                _hasHandle = true;
            }
        }

        public void Dispose()
        {
            if (_mutex != null)
            {
                // ReleaseMutex is called only when the mutex was acquired, and must run on the
                // acquiring thread.
                if (_hasHandle)
                    _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
        }

        /// <summary>
        /// Reads the first Guid attribute of the executing assembly once, on first use.
        /// </summary>
        private static Lazy<string> AppGuid = new Lazy<string>(() =>
            ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value.ToString());
    }
}

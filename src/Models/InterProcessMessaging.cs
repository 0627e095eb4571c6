using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Management;
using System.Security.Cryptography;

namespace ApplicationOptimization.Models
{
    /// <summary>
    /// Helper class for Inter-Process Communication (IPC) via Windows messaging.
    /// Encapsulates all Win32 messaging API calls and structures.
    /// </summary>
    internal static class InterProcessMessaging
    {
        // Windows message constants
        public const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// Receiver rejects any WM_COPYDATA whose dwData differs from this value.
        /// </summary>
        public const int IBT_CRASH_NOTIFICATION_TYPE = 0x4982; // Custom identifier (18754 decimal)
        /// <summary>
        /// Counted in bytes of UTF-16 text including the terminator, so about 511 characters at
        /// most reach the receiver.
        /// </summary>
        private const int MAX_PAYLOAD_SIZE = 1024; // Maximum expected payload size
        private const char TOKEN_DELIMITER = '|';

        /// <summary>
        /// COPYDATASTRUCT structure used for inter-process communication via WM_COPYDATA
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;  // Application-defined value (used for message type)
            public int cbData;     // Size of the data in bytes
            public IntPtr lpData;  // Pointer to the data buffer
        }

        #region Win32 API

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = false)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", SetLastError = false)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindow(IntPtr hWnd);

        /// <summary>
        /// Returns null when WMI finds no process, no command line, or throws; only used for trace
        /// output.
        /// </summary>
        private static string GetProcessCommandLine(int pid)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {pid}"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        try
                        {
                            var cmd = mo["CommandLine"] as string;
                            if (!string.IsNullOrEmpty(cmd)) return cmd;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        #endregion

        /// <summary>
        /// Sends crash notification to existing instance of the application.
        /// This is the high-level method to use when a second instance detects a crash.
        /// </summary>
        /// <param name="executableName">Name of the crashed executable</param>
        /// <returns>True if message was sent successfully, false otherwise</returns>
        public static bool SendCrashNotificationToExistingInstance(string executableName)
        {
            try
            {
                // 1) Find other process instances (exclude this one)
                var thisProcess = Process.GetCurrentProcess();
                var others = Process
                    .GetProcessesByName(thisProcess.ProcessName)
                    .Where(x => x.Id != thisProcess.Id)
                    .ToList();

                // With zero or several other instances the target is ambiguous, so nothing is
                // sent.
                if (others.Count != 1) return false;

                // 2) Use the window handle (HWND) for message routing
                var targetProcess = others.First();
                var targetHwnd = targetProcess.MainWindowHandle;

                if (targetHwnd == IntPtr.Zero)
                {
                    return false;
                }

                // 3) Sender identity: prefer our window handle; fallback to our PID
                var senderHwnd = thisProcess.MainWindowHandle;
                if (senderHwnd == IntPtr.Zero)
                {
                    // With no window of our own, the PID travels in wParam; VerifySenderProcess
                    // treats values between 1 and 99,999 that are not windows as PIDs.
                    senderHwnd = new IntPtr(thisProcess.Id);
                }

                // 4) Build and send message
                string payload = BuildAuthenticatedPayload(executableName);
                // SendMessage blocks until the target's window procedure returns.
                bool success = SendStringMessage(targetHwnd, senderHwnd, payload, IBT_CRASH_NOTIFICATION_TYPE);

                return success;
            }
            catch (Exception)
            {
                // Silently fail - IPC is not critical for core functionality
                return false;
            }
        }

        /// <summary>
        /// Sends a string message to a target window via WM_COPYDATA.
        /// </summary>
        /// <param name="targetWindow">Handle of the destination window</param>
        /// <param name="senderWindow">Handle/PID of the sender process (passed to receiver via wParam)</param>
        /// <param name="message">String message to send</param>
        /// <param name="messageType">Application-defined message type identifier</param>
        /// <returns>True if message was sent successfully, false otherwise</returns>
        private static bool SendStringMessage(IntPtr targetWindow, IntPtr senderWindow, string message, int messageType)
        {
            // A null or empty message sends nothing and reports failure.
            if (targetWindow == IntPtr.Zero || string.IsNullOrEmpty(message))
            {
                return false;
            }

            try
            {
                // Diagnostics: log outgoing message identity and preview (without the token)
                string preview = message.Split(TOKEN_DELIMITER)[0];
                try { System.Diagnostics.Trace.WriteLine($"[IPC-SEND] SenderHWND={senderWindow}, TargetHWND={targetWindow}, PayloadLen={message.Length}, Preview={(preview.Length > 64 ? preview.Substring(0, 64) + "..." : preview)}"); } catch { }

                // Convert message to bytes
                byte[] messageBytes = Encoding.Unicode.GetBytes(message + '\0');

                // Allocate unmanaged memory for the message
                IntPtr pMessage = Marshal.AllocHGlobal(messageBytes.Length);

                // The buffer must stay valid until SendMessage returns; it is freed only
                // afterwards.
                try
                {
                    // Copy message to unmanaged memory
                    Marshal.Copy(messageBytes, 0, pMessage, messageBytes.Length);

                    // Prepare COPYDATASTRUCT
                    COPYDATASTRUCT cds = new COPYDATASTRUCT
                    {
                        dwData = new IntPtr(messageType),
                        cbData = messageBytes.Length,
                        lpData = pMessage
                    };

                    // Send the message
                    IntPtr result = SendMessage(targetWindow, WM_COPYDATA, senderWindow, ref cds);

                    // Diagnostics: log send call result
                    try { System.Diagnostics.Trace.WriteLine($"[IPC-SEND] Sent to HWND={targetWindow}, cbData={cds.cbData}, result={result}"); } catch { }

                    // Success means the receiver returned non-zero from its handler; a handler
                    // that returns zero reads as failure here.
                    return result != IntPtr.Zero; // Non-zero result typically indicates success
                }
                finally
                {
                    // Always free unmanaged memory
                    Marshal.FreeHGlobal(pMessage);
                }
            }
            catch (Exception)
            {
                // Silently fail - IPC is not critical
                return false;
            }
        }

        // Build payload as "ExecutableName|Base64(HMACSHA256(ExecutableName))"
        private static string BuildAuthenticatedPayload(string executableName)
        {
            // Sender and receiver must read the same per-user secret, or every token fails
            // validation.
            try
            {
                var key = GetOrCreateSecret();
                // UTF-16 bytes here must match the encoding used in ValidateToken.
                var data = Encoding.Unicode.GetBytes(executableName);
                using (var hmac = new HMACSHA256(key))
                {
                    var sig = Convert.ToBase64String(hmac.ComputeHash(data));
                    // The receiver splits on the first '|', so a name containing '|' would be cut
                    // short and fail validation.
                    return executableName + TOKEN_DELIMITER + sig;
                }
            }
            catch
            {
                // As a fallback, send without token (receiver may reject)
                return executableName;
            }
        }

        // Get or create a 32-byte random secret, stored encrypted in user settings (DPAPI)
        private static byte[] GetOrCreateSecret()
        {
            // If two processes both find the setting empty, each creates its own secret and the
            // one saved last wins; tokens from the other then fail until it reloads.
            string existing = Properties.Settings.Default.IpcSecret;
            if (string.IsNullOrEmpty(existing))
            {
                var secret = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(secret);
                }

                var protectedBytes = ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser);
                Properties.Settings.Default.IpcSecret = Convert.ToBase64String(protectedBytes);
                Properties.Settings.Default.Save();
                return secret;
            }

            var encrypted = Convert.FromBase64String(existing);
            // Unprotect only succeeds for the same Windows user that protected the value.
            return ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        }

        // Ensure a per-user IPC secret exists (call on app startup to avoid first-event desync)
        public static void EnsureIpcSecret()
        {
            // Creating the secret early keeps the first notification from racing secret creation
            // in two processes.
            try
            {
                // Trigger creation if missing
                GetOrCreateSecret();
            }
            catch
            {
                // ignore
            }
        }

        private static bool ValidateToken(string executableName, string tokenB64, byte[] secret)
        {
            try
            {
                var data = Encoding.Unicode.GetBytes(executableName);
                using (var hmac = new HMACSHA256(secret))
                {
                    var expectedB64 = Convert.ToBase64String(hmac.ComputeHash(data));
                    var tokenBytes = Convert.FromBase64String(tokenB64);
                    var expectedBytes = Convert.FromBase64String(expectedB64);
                    // Invalid Base64 in the token throws and is reported as false by the catch.
                    if (tokenBytes.Length != expectedBytes.Length) return false;
                    int diff = 0;
                    // Every byte is compared regardless of earlier mismatches, so the time taken
                    // does not reveal where the first difference is.
                    for (int i = 0; i < tokenBytes.Length; i++) diff |= (tokenBytes[i] ^ expectedBytes[i]);
                    return diff == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unknown means the sender could not be identified; Untrusted means it was identified and
        /// did not match.
        /// </summary>
        public enum SenderVerificationResult { Trusted, Untrusted, Unknown }
        
        /// <summary>
        /// Verifies that the sender of a message (given as a window handle or a process ID)
        /// is another instance of this application running in the same session.
        /// </summary>
        public static SenderVerificationResult VerifySenderProcess(IntPtr senderHwnd)
        {
            try 
            {
                try { System.Diagnostics.Trace.WriteLine($"[IPC-VERIFY] SenderHWND=0x{senderHwnd.ToInt64():X}"); } catch { }

                // 1. Try to interpret wParam as a valid HWND first.
                bool isWindow = IsWindow(senderHwnd);
                try { System.Diagnostics.Trace.WriteLine($"[IPC-VERIFY] IsWindow={isWindow}"); } catch { }

                uint processId; 
                
                if (isWindow)
                {
                    uint threadId = GetWindowThreadProcessId(senderHwnd, out processId);
                    try { System.Diagnostics.Trace.WriteLine($"[IPC-VERIFY] ThreadId={threadId}, ProcessId={processId}"); } catch { }
                }
                else
                {
                    // If wParam is not a valid HWND, treat a small positive value as a process ID.
                    // We use 100,000 as the upper bound for "likely a PID" vs "unknown handle".
                    long val = senderHwnd.ToInt64();
                    // Non-window values from 1 to 99,999 are taken as PIDs; for example, wParam
                    // 4312 is looked up as process 4312, while 0 or 250000 yields Unknown.
                    if (val > 0 && val < 100000)
                    {
                        processId = (uint)val;
                        try { System.Diagnostics.Trace.WriteLine($"[IPC-VERIFY] Treating wParam as PID={processId}"); } catch { }
                    }
                    else
                    {
                        // Invalid HWND and not a PID-like value -> Unknown
                        try { System.Diagnostics.Trace.WriteLine("[IPC-VERIFY] Result=Unknown (invalid HWND and not a PID)"); } catch { }
                        return SenderVerificationResult.Unknown;
                    }
                }

                // A window whose owner cannot be resolved yields process ID 0.
                if (processId == 0)
                {
                    try { System.Diagnostics.Trace.WriteLine("[IPC-VERIFY] Result=Unknown (PID=0)"); } catch { }
                    return SenderVerificationResult.Unknown;
                }

                // Throws ArgumentException if the process has exited; the outer catch then returns
                // Unknown.
                using var maybeSender = Process.GetProcessById((int)processId);
                using var current = Process.GetCurrentProcess();

                // Reading MainModule or querying WMI can fail for other processes, so this block
                // only logs and never affects the result.
                try
                {
                    string senderPath = null; string senderCmd = null;
                    try { senderPath = maybeSender.MainModule?.FileName; } catch { }
                    try { senderCmd = GetProcessCommandLine((int)processId); } catch { }
                    System.Diagnostics.Trace.WriteLine($"[IPC-VERIFY] Sender: PID={maybeSender.Id}, Name={maybeSender.ProcessName}, Session={maybeSender.SessionId}, Path={senderPath}, CmdLine={senderCmd}");

                    string currentPath = null; string currentCmd = null;
                    try { currentPath = current.MainModule?.FileName; } catch { }
                    try { currentCmd = GetProcessCommandLine(current.Id); } catch { }
                    System.Diagnostics.Trace.WriteLine($"[IPC-VERIFY] Current: PID={current.Id}, Name={current.ProcessName}, Session={current.SessionId}, Path={currentPath}, CmdLine={currentCmd}");
                }
                catch { }

                // Check process name match
                if (!string.Equals(
                    maybeSender.ProcessName,
                    current.ProcessName,
                    StringComparison.OrdinalIgnoreCase
                ))
                {
                    try { System.Diagnostics.Trace.WriteLine($"[IPC-VERIFY] Result=Untrusted (different process: {maybeSender.ProcessName})"); } catch { }
                    return SenderVerificationResult.Untrusted;
                }

                // Check session ID match
                if (maybeSender.SessionId != current.SessionId)
                {
                    try { System.Diagnostics.Trace.WriteLine($"[IPC-VERIFY] Result=Untrusted (different session: {maybeSender.SessionId})"); } catch { }
                    return SenderVerificationResult.Untrusted;
                }

                // The payload itself is authenticated separately via the HMAC token (executableName|token)
                try { System.Diagnostics.Trace.WriteLine("[IPC-VERIFY] Result=Trusted"); } catch { }
                // Passing here only proves a same-name process in the same session; callers still
                // need TryParseIncomingCrashNotification to check the HMAC token.
                return SenderVerificationResult.Trusted;
            }
            catch (Exception ex) 
            { 
                try { System.Diagnostics.Trace.WriteLine($"[IPC-VERIFY] Exception: {ex.Message}, Result=Unknown"); } catch { }
                return SenderVerificationResult.Unknown; 
            }
        }

        // Incoming validation: ensure payload is well-formed and carries a valid HMAC token
        public static bool TryParseIncomingCrashNotification(IntPtr lParam, out string executableName)
        {
            executableName = null;
            try
            {
                // lParam must point to a COPYDATASTRUCT, as it does for WM_COPYDATA.
                var cds = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
                if (cds.dwData.ToInt32() != IBT_CRASH_NOTIFICATION_TYPE)
                {
                    return false;
                }
                // Bounds the read before converting, so an oversized or null buffer is rejected
                // without being read.
                if (cds.cbData <= 0 || cds.cbData > MAX_PAYLOAD_SIZE || cds.lpData == IntPtr.Zero)
                {
                    try { System.Diagnostics.Trace.WriteLine($"[IPC-RECV] Invalid size cbData={cds.cbData}"); } catch { }
                    return false;
                }

                // Reads up to the first null character, relying on the sender's terminator; a
                // 2-byte payload of only the terminator yields an empty string.
                string payload = Marshal.PtrToStringUni(cds.lpData);
                if (string.IsNullOrEmpty(payload))
                {
                    try { System.Diagnostics.Trace.WriteLine("[IPC-RECV] Empty payload"); } catch { }
                    return false;
                }

                string preview = payload.Split(TOKEN_DELIMITER)[0];
                try { System.Diagnostics.Trace.WriteLine($"[IPC-RECV] PayloadLen={payload.Length}, Preview={(preview.Length > 64 ? preview.Substring(0, 64) + "..." : preview)}"); } catch { }

                // Splits at the first '|' only, so any further '|' stays inside the token and
                // makes its Base64 decoding fail.
                var parts = payload.Split(new[] { TOKEN_DELIMITER }, 2);
                if (parts.Length == 2)
                {
                    executableName = parts[0];
                    var token = parts[1];
                    try { System.Diagnostics.Trace.WriteLine($"[IPC-RECV] Token present. ExecName={executableName}, TokenLen={token?.Length}"); } catch { }
                    // 260 matches the classic Windows MAX_PATH length.
                    if (string.IsNullOrEmpty(executableName) || executableName.Length > 260)
                    {
                        return false;
                    }
                    if (string.IsNullOrEmpty(token))
                    {
                        return false;
                    }

                    // May create and save a new secret if none exists, in which case the sender's
                    // token cannot match.
                    var secret = GetOrCreateSecret();
                    var ok = ValidateToken(executableName, token, secret);
                    try { System.Diagnostics.Trace.WriteLine($"[IPC-RECV] Token validation result={ok}"); } catch { }
                    if (!ok)
                    {
                        return false;
                    }

                    return true;
                }

                // No token present: the payload cannot be authenticated
                try { System.Diagnostics.Trace.WriteLine("[IPC-RECV] No token present. Rejecting payload"); } catch { }
                return false;
            }
            catch { /* ignore */ }
            return false;
        }
    }
}

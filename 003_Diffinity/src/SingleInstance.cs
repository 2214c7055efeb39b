/*
 * Sends new comparisons to the one process that owns the tabs, through a shared DiffinityIPCData
 * block opened under UniqueName. The first process with tabs enabled finds no owner recorded,
 * stores its own process id and starts a background thread that polls for requests. Later
 * processes write their two paths into the next slot of RequestData, increase NumRequests and
 * report that they handed the work off. The owner takes requests from the top of that stack,
 * passes each one to the App on the UI thread, and decrements the count until it reaches zero.
 */
using DiffCore;
using Lidgren.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace Diffinity
{
    public static class SingleInstance
    {
        const    string                   UniqueName  = "Diffinity";
        /// <summary>
        /// Bytes per request slot, including a 4-byte length prefix; the slot for request n starts
        /// at n * 1024.
        /// </summary>
        const    int                      c_requestDataLength = DiffinityIPCData.MaxBytesPerRequest;
        /// <summary>
        /// Upper bound on queued requests; a count outside this range is treated as unreadable data
        /// and not processed.
        /// </summary>
        const    int                      c_maxRequests = DiffinityIPCData.MaxRequests;
        private static IPC<DiffinityIPCData> s_ipc;
        private static int                s_myProcessId;
        private static Thread             s_requestHandlerThread;

        /// <summary>
        /// Returns true only when the paths were queued for another process. It returns false when
        /// this process should open the comparison itself: tabs off, a forced new instance, an
        /// unreadable shared block, this process becoming the owner, a full queue, or paths too
        /// long for a slot.
        /// </summary>
        public static bool InitializeAndDefer(in App.StartupArguments startupArgs, bool useTabs)
        {
            if (!useTabs || startupArgs.forceNewInstance)
                return false;

            s_myProcessId = Process.GetCurrentProcess().Id;
            s_ipc = new(UniqueName);

            if (!s_ipc.AcquireAndRead(out var ipcData))
                return false;

            try
            {
                var mainTabsProcessId = ipcData.MainTabsProcessId;
                // No owner is recorded, so this process takes the role; WriteAndRelease in finally
                // stores the id.
                if (mainTabsProcessId == 0)
                {
                    ipcData.MainTabsProcessId = Process.GetCurrentProcess().Id;
                    s_requestHandlerThread = new Thread(RequestHandling);
                    s_requestHandlerThread.IsBackground = true;
                    s_requestHandlerThread.Start();
                    return false;
                }

                var curNumRequests = ipcData.NumRequests;
                if (curNumRequests < 0 || curNumRequests >= c_maxRequests)
                    return false;
                // With 3 requests already queued, the new one goes into bytes 3072 to 4095.
                var dataOffset = curNumRequests * c_requestDataLength;

                string path1, path2;
                
                if (string.IsNullOrWhiteSpace(startupArgs.leftPath))
                    path1 = "";
                else
                {
                    try
                    {
                        // Relative paths are resolved against this process's working directory,
                        // because the owning process has its own. If resolution throws, the raw
                        // argument is sent instead.
                        path1 = Path.GetFullPath(startupArgs.leftPath);
                    }
                    catch
                    {
                        path1 = startupArgs.leftPath;
                    }
                }

                if (string.IsNullOrWhiteSpace(startupArgs.rightPath))
                    path2 = "";
                else
                {
                    try
                    {
                        path2 = Path.GetFullPath(startupArgs.rightPath);
                    }
                    catch
                    {
                        path2 = startupArgs.rightPath;
                    }
                }

                // Both paths are sent as one UTF-8 string joined by '|', which HandleRequest
                // splits again. A payload over 1020 bytes does not fit beside the length prefix
                // and is not sent.
                var strBytes = Encoding.UTF8.GetBytes(path1 + "|" + path2);
                if (strBytes.Length > c_requestDataLength - sizeof(uint))
                    return false;
                unsafe
                {
                    var span = new Span<byte>(ipcData.RequestData + dataOffset, c_requestDataLength);
                    span.WriteUInt32((uint)strBytes.Length);
                    strBytes.CopyTo(span);
                }

                ipcData.NumRequests = curNumRequests + 1;
            }
            finally
            {
                s_ipc.WriteAndRelease(ref ipcData);
            }
            return true;
        }
        
        /// <summary>
        /// Waits briefly, then polls every 10 ms for as long as s_ipc is set.
        /// </summary>
        private static void RequestHandling()
        {
            Thread.Sleep(30);
            while (s_ipc != null)
            {
                HandleRemoteRequests();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// First reads without acquiring, so the common case of no pending requests stays cheap.
        /// </summary>
        public static void HandleRemoteRequests()
        {
            var ipc = s_ipc;
            if (ipc == null)
                return;

            // Avoid a potentially expensive AcquireAndRead if we're not going to handle any requests anyway.
            if (!ipc.Read(out var ipcData) || ipcData.NumRequests == 0)
                return;

            // If we have an insane number of requests, it means no one is handling IPC, which means we may be
            // reading garbage, which can result in this function being extremely slow. Bail early if this is the case.
            if (ipcData.NumRequests > c_maxRequests)
                return;

            // Only the recorded owner drains the queue, or any process when no owner is recorded.
            if (ipcData.MainTabsProcessId != 0 && ipcData.MainTabsProcessId != s_myProcessId)
                return;

            try
            {
                do
                {
                    ipc = s_ipc;
                    if (ipc == null)
                        return;
                    var t0 = Stopwatch.GetTimestamp();
                    // Each pass acquires the block again, takes one request and writes back the
                    // reduced count. Requests posted between passes are therefore seen by the loop
                    // condition.
                    if (!ipc.AcquireAndRead(out ipcData))
                        return;
                    if (ipcData.NumRequests == 0)
                        return;
                    if (ipcData.MainTabsProcessId == 0)
                        ipcData.MainTabsProcessId = s_myProcessId;

                    var curNumRequests = ipcData.NumRequests;
                    if (curNumRequests < 0 || curNumRequests > c_maxRequests)
                        return;
                    // Requests are taken from the highest slot, so the newest is handled first.
                    // With NumRequests at 2, this reads offset 1024 and leaves 1.
                    var dataOffset = (curNumRequests - 1) * c_requestDataLength;
                    string request;
                    unsafe
                    {
                        var span = new ReadOnlySpan<byte>(ipcData.RequestData + dataOffset, c_requestDataLength);
                        var length = span.ReadUInt32();
                        // A length larger than the slot is not a valid request. It is skipped but
                        // still removed from the count.
                        if (length > (uint)span.Length)
                            request = null;
                        else
                            request = Encoding.UTF8.GetString(span.Slice(0, (int)length));
                    }

                    if (request != null)
                        HandleRequest(request);

                    ipcData.NumRequests = curNumRequests - 1;
                    ipc.WriteAndRelease(ref ipcData);
                }
                while (ipcData.NumRequests > 0);
            }
            finally
            {
                ipc.Release(false);
            }
        }

        /// <summary>
        /// Runs on the polling thread, so the App call goes to the UI thread through
        /// Dispatcher.Invoke, which waits for it before the next request is read.
        /// </summary>
        private static void HandleRequest(string request)
        {
            var app = Application.Current as App;
            app.Dispatcher.Invoke
            (
                ()=>app.SignalExternalCommandLineArgs(request.Split('|'))
            );
        }

        /// <summary>
        /// Hands s_ipc to DisposeUtils; the loop in RequestHandling runs only while s_ipc is not
        /// null.
        /// </summary>
        public static void Cleanup()
        {
            DisposeUtils.Dispose(ref s_ipc, null);
        }
    }
}

/*
 * Keeps a single process-wide set of raised (module id, error id) pairs. UpdateError adds or
 * removes a pair under a lock and logs only when the set really changes. Reporting the same error
 * as raised twice therefore logs once, and clearing an error that is not raised logs nothing.
 */
using System;
using System.Collections.Generic;
using PelteTor.Logger;

namespace PelteTor.Common
{
    // Keeps which errors of which module are raised.
    public class ErrorHandler
    {
        private static ErrorHandler mSelf = null;
        HashSet<(UInt32, int)> _raised = new HashSet<(UInt32, int)>();

        public static ErrorHandler GetInstance()
        {
            lock (typeof(ErrorHandler))
            {
                if (mSelf == null) { mSelf = new ErrorHandler(); }
                return mSelf;
            }
        }
        public void UpdateError(UInt32 moduleId, int errorId, bool isError)
        {
            lock (_raised)
            {
                // HashSet.Add is false for a pair already present and Remove is false for one
                // absent, so changed is true only for a real switch.
                bool changed = isError ? _raised.Add((moduleId, errorId)) : _raised.Remove((moduleId, errorId));
                if (changed) { Log.Info("Module " + moduleId + " error " + errorId + (isError ? " raised" : " cleared")); }
            }
        }
    }
}

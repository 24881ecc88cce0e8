/*
 * Keeps two process-wide tables keyed by action identifier: posted ActionResult objects and
 * EventWaitHandle objects. Each table has its own Mutex, so work on results never blocks work on
 * wait handles, and the reverse. All six methods follow the same pattern: take the mutex, act on
 * the dictionary, and release it in finally. Adding under an existing key replaces the old entry.
 * Reading a missing key returns null, and removing one does nothing. Exceptions are logged through
 * the static logger and not rethrown, so callers only ever see null or a silent no-op.
 */
namespace CtEumAgent
{
    using Ixbeza.Common;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public static class ActionResultHandler
    {
        /// <summary>
        /// Must be assigned before any method hits its catch block, because every error path logs
        /// through it.
        /// </summary>
        public static ILogService logger;
        private static Dictionary<string, ActionResult> actionResults = new Dictionary<string, ActionResult>();
        private static Dictionary<string, EventWaitHandle> waitEvents = new Dictionary<string, EventWaitHandle>();
        /// <summary>
        /// A Mutex is owned by the thread that acquires it, so each WaitOne here is paired with a
        /// ReleaseMutex in finally on the same thread.
        /// </summary>
        private static Mutex accessEventMutex = new Mutex();
        private static Mutex actionResultMutex = new Mutex();

        public static void AddActionResult(string actionUid, ActionResult result)
        {
            try
            {
                actionResultMutex.WaitOne();
                // Removing first turns Add into an overwrite: posting twice for "A1" leaves only
                // the second result, instead of Add throwing on the duplicate key.
                if (actionResults.ContainsKey(actionUid))
                {
                    actionResults.Remove(actionUid);
                }
                actionResults.Add(actionUid, result);
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.Error, "AddActionResult actionUid {0}, error {1}", actionUid, ex.Message);
            }
            finally
            {
                actionResultMutex.ReleaseMutex();
            }
        }

        public static ActionResult GetActionResult(string actionUid)
        {
            try
            {
                actionResultMutex.WaitOne();
                if (actionResults.ContainsKey(actionUid))
                {
                    // The finally block still runs before this value leaves the method, so the
                    // mutex is released on the early return too.
                    return actionResults[actionUid];
                }
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.Error, "GetActionResult actionUid {0}, error {1}", actionUid, ex.Message);
            }
            finally
            {
                actionResultMutex.ReleaseMutex();
            }
            // Reached when the key is absent or the lookup threw; callers cannot tell these two
            // cases apart.
            return null;
        }

        public static void RemoveActionResult(string actionUid)
        {
            try
            {
                actionResultMutex.WaitOne();
                if (actionResults.ContainsKey(actionUid))
                {
                    actionResults.Remove(actionUid);
                }
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.Error, "RemoveActionResult actionUid {0}, error {1}", actionUid, ex.Message);
            }
            finally
            {
                actionResultMutex.ReleaseMutex();
            }
        }

        public static void AddWaitEvent(string actionUid, EventWaitHandle eventWait)
        {
            try
            {
                accessEventMutex.WaitOne();
                // Same overwrite rule as for results: a second handle registered under the same
                // identifier replaces the first.
                if (waitEvents.ContainsKey(actionUid))
                {
                    waitEvents.Remove(actionUid);
                }
                waitEvents.Add(actionUid, eventWait);
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.Error, "AddWaitEvent actionUid {0}, error {1}", actionUid, ex.Message);
            }
            finally
            {
                accessEventMutex.ReleaseMutex();
            }
        }

        public static EventWaitHandle GetWaitEvent(string actionUid)
        {
            try
            {
                accessEventMutex.WaitOne();
                if (waitEvents.ContainsKey(actionUid))
                {
                    return waitEvents[actionUid];
                }
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.Error, "GetWaitEvent actionUid {0}, error {1}", actionUid, ex.Message);
            }
            finally
            {
                accessEventMutex.ReleaseMutex();
            }
            return null;
        }

        public static void RemoveWaitEvent(string actionUid)
        {
            try
            {
                accessEventMutex.WaitOne();
                if (waitEvents.ContainsKey(actionUid))
                {
                    waitEvents.Remove(actionUid);
                }
            }
            catch (Exception ex)
            {
                logger.Log(LogLevel.Error, "RemoveWaitEvent actionUid {0}, error {1}", actionUid, ex.Message);
            }
            finally
            {
                accessEventMutex.ReleaseMutex();
            }
        }
    }
}

/*
 * Once keys failures by the where string. Adding to the HashSet under a lock lets only the first
 * caller per key go on to log, even across threads, and any error while logging is swallowed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Logs a failure at a given place once; later failures there stay silent.
namespace FenbeTec
{
    internal static class Quiet
    {
        private static readonly HashSet<string> s_seen = new HashSet<string>();

        internal static void Once(string where, Exception e)
        {
            try
            {
                lock (s_seen)
                {
                    if (!s_seen.Add(where))
                    {
                        return;
                    }
                }

                // A wrapped exception, such as one thrown through MethodInfo.Invoke, is reported
                // by its inner exception's type and message; a null exception logs "?".
                Exception cause = e != null && e.InnerException != null ? e.InnerException : e;
                string message = where + " failed (first time; later failures here are not logged): " +
                                 (cause != null ? cause.GetType().Name + ": " + cause.Message : "?");
                // Falls back to Unity's logger with a fixed prefix when the plugin log is not set.
                if (ClientTweaksPlugin.Log != null)
                {
                    ClientTweaksPlugin.Log.LogWarning(message);
                }
                else
                {
                    Debug.LogWarning("[ZalneNex Client Tweaks] " + message);
                }
            }
            catch (Exception)
            {
                // logging must never throw
            }
        }
    }
}

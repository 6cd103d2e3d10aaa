/*
 * Keeps one process-wide table of WCF duplex callback channels, keyed by session id, so that
 * player events reach every connected client. Connect stores the current operation's callback
 * channel under its session, and DisConnect removes it. The static OnTrackChangedEvent and
 * OnPlayerStateChangedEvent handlers cast the sender to Player and pass it to every stored channel
 * through send. Each read or change of the table happens under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using MzapService.Models;
using Trace = System.Diagnostics.Trace;

namespace MzapService.APIServiceDuplex
{
    // One instance a session; the players' changes go to every connected client.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Status : IStatus
    {
        /// <summary>
        /// This is static because each session gets its own instance. A second Connect in the same
        /// session replaces that session's channel rather than adding another.
        /// </summary>
        private static readonly Dictionary<string, IStatusCallback> clients = new Dictionary<string, IStatusCallback>();

        public bool Connect()
        {
            Trace.WriteLine($"{DateTime.Now} Status::Connect() {GetSessionID()}", PlayerLog.Debug);
            lock (clients)
            {
                clients[GetSessionID()] = OperationContext.Current.GetCallbackChannel<IStatusCallback>();
            }
            return true;
        }

        public bool DisConnect()
        {
            Trace.WriteLine($"{DateTime.Now} Status::DisConnect() {GetSessionID()}", PlayerLog.Debug);
            lock (clients)
            {
                // Returns false when the session never connected or send has already dropped it.
                return clients.Remove(GetSessionID());
            }
        }

        public String GetSessionID()
        {
            return OperationContext.Current.SessionId;
        }

        public bool IsAlive()
        {
            return true;
        }

        public static void OnTrackChangedEvent(object sender, EventArgs e)
        {
            send(a => a.OnTrackChangedEvent((Player)sender));
        }

        public static void OnPlayerStateChangedEvent(object sender, EventArgs e)
        {
            send(a => a.OnPlayerStateChangedEvent((Player)sender));
        }

        // A client whose channel has failed is dropped.
        private static void send(Action<IStatusCallback> callback)
        {
            lock (clients)
            {
                // ToList iterates over a copy, so the catch below can remove a failed client
                // without breaking the loop. Callbacks run while the lock is held, so Connect and
                // DisConnect wait until every client has been called.
                foreach (var client in clients.ToList())
                {
                    try
                    {
                        callback(client.Value);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"{DateTime.Now} Status::send() client dropped: {ex.Message}", PlayerLog.Warning);
                        clients.Remove(client.Key);
                    }
                }
            }
        }
    }
}

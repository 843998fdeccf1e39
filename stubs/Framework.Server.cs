// Stand-in for the TFS server framework, which these machines lack: the request context, the
// subscriber contract and the event log (written to standard output). Only what the plug-ins call.
using System;
using System.Diagnostics;

namespace Microsoft.TeamFoundation.Common
{
    public class ExceptionPropertyCollection
    {
    }
}

namespace Microsoft.TeamFoundation.Framework.Server
{
    using Microsoft.TeamFoundation.Common;

    public enum NotificationType { DecisionPoint, Notification }

    public enum EventNotificationStatus { ActionPermitted }

    public enum SubscriberPriority { Low, Highest }

    public interface ISubscriber
    {
        string Name { get; }
        SubscriberPriority Priority { get; }
        Type[] SubscribedTypes();
        EventNotificationStatus ProcessEvent(IVssRequestContext requestContext, NotificationType notificationType, object notificationEventArgs, out int statusCode, out string statusMessage, out ExceptionPropertyCollection properties);
    }

    public interface IVssRequestContext
    {
        T GetService<T>();
    }

    /// <summary>A request context holding the services that the host gives it.</summary>
    public class VssRequestContext : IVssRequestContext
    {
        private readonly object[] services;

        public VssRequestContext(params object[] services)
        {
            this.services = services;
        }

        public T GetService<T>()
        {
            foreach (object service in services)
            {
                if (service is T)
                {
                    return (T)service;
                }
            }
            throw new InvalidOperationException("The request context has no service " + typeof(T).Name + ".");
        }
    }

    /// <summary>Writes the event log's entries to standard output.</summary>
    public static class TeamFoundationApplicationCore
    {
        public static void Log(string message, int eventId, EventLogEntryType type)
        {
            Console.WriteLine("[{0} {1}] {2}", type, eventId, message);
        }

        public static void LogException(string message, Exception exception)
        {
            Log(message + Environment.NewLine + exception, 0, EventLogEntryType.Error);
        }
    }
}

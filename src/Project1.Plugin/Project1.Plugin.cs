/*
 * Listens on the Team Foundation Server for check-in notifications and writes a text dump of each
 * changeset to the server event log. The server asks SubscribedTypes which events to deliver, then
 * calls ProcessEvent, which builds the dump only at the decision point and hands it to
 * DumpChangeset. Any exception is passed to DumpException and then dropped. The check-in is always
 * permitted, so logging never blocks or changes a check-in.
 */
using System;
using System.Text;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.VersionControl.Server;


namespace TFS.VersionControl.RequireAssociatedWorkItem
{
    public class TfsRequireAssociatedWorkItemEventHandler : ISubscriber
    {
        /// <summary>
        /// Only CheckinNotification events are delivered to ProcessEvent.
        /// </summary>
        public Type[] SubscribedTypes()
        {
            return new Type[] { typeof(CheckinNotification) };
        }


        /// <summary>
        /// The out values are set before the try block, so every path returns with them assigned.
        /// </summary>
        public EventNotificationStatus ProcessEvent(
                    IVssRequestContext requestContext,
                    NotificationType notificationType,
                    object notificationEventArgs,
                    out int statusCode,
                    out string statusMessage,
                    out ExceptionPropertyCollection properties)
        {
            // Intialize output parameters
            statusCode = 0;
            properties = null;
            statusMessage = String.Empty;

            try
            {
                // Other notification types and other argument types are ignored, and nothing is
                // logged for them.
                if (notificationType == NotificationType.DecisionPoint &&
                    notificationEventArgs is CheckinNotification)
                {
                    CheckinNotification ev = notificationEventArgs as CheckinNotification;
                    DumpChangeset(requestContext, ev);
                }
            }
            catch (Exception ex)
            {
                // A failure while logging the exception is swallowed as well, so this method never
                // throws back to the server.
                try
                {
                    DumpException(ex);
                }
                catch
                {
                    // Intentionally empty.
                }
            }

            // Always return success.
            return EventNotificationStatus.ActionPermitted;
        }


        /// <summary>
        /// Logs changeset information to the TFS event log.
        /// </summary>
        private void DumpChangeset(IVssRequestContext requestContext, CheckinNotification ev)
        {
            // The whole changeset goes into one string, so it appears as a single event log entry.
            StringBuilder sb = new StringBuilder();
            // AppendLine adds its own line break after the embedded one, so a blank line follows
            // the header.
            sb.AppendLine("CheckinNotification received.\n");

            sb.AppendLine("--begin--");
            sb.AppendFormat("Changeset:\t\t{0}\n", ev.Changeset);
            sb.AppendFormat("Owner:\t\t\t{0}\n", ev.ChangesetOwner.DisplayName);
            sb.AppendFormat("Comment:\t\t{0}\n", ev.Comment);
            sb.AppendFormat("Check-In Type:\t\t{0}\n", Enum.GetName(typeof(CheckinType), ev.CheckinType));
            sb.AppendFormat("Computer Name:\t\t{0}\n", ev.ComputerName);
            sb.AppendFormat("Workspace Name:\t{0}\n", ev.WorkspaceName);
            sb.AppendFormat("Workspace Owner Name:\t{0}\n", ev.WorkspaceOwner.DisplayName);
            sb.AppendFormat("Has all items:\t\t{0}\n", ev.HasAllItems.ToString());

            sb.AppendFormat("Submitted Items:\n");
            foreach (string submittedItem in ev.GetSubmittedItems(requestContext))
            {
                sb.AppendFormat("  Item: {0}\n", submittedItem);
            }

            // A null note, a null value array and a filled array each get their own output, but an
            // empty array writes nothing at all.
            if (ev.CheckinNote == null)
            {
                sb.AppendFormat("Check-In Notes:\t\t<null>\n");
            }
            else if (ev.CheckinNote.Values == null)
            {
                sb.AppendFormat("Check-In Notes:\t\t<values null>\n");
            }
            else if (ev.CheckinNote.Values.Length > 0)
            {
                sb.AppendFormat("Check-In Notes:\n");
                foreach (CheckinNoteFieldValue kvp in ev.CheckinNote.Values)
                {
                    sb.AppendFormat("  Name = \"{0}\" Value = \"{1}\"\n", kvp.Name, kvp.Value);
                }
            }

            // When WorkItemInfo has no entries, the work item section is left out entirely rather
            // than marked empty.
            if (ev.NotificationInfo == null)
            {
                sb.AppendFormat("Associated Work Items:\t<null>\n");
            }
            else if (ev.NotificationInfo.WorkItemInfo.Length > 0)
            {
                sb.AppendFormat("Associated Work Items:\n");
                foreach (CheckinNotificationWorkItemInfo info in ev.NotificationInfo.WorkItemInfo)
                {
                    sb.AppendFormat(
                        "  Associated Work Item: ID = {0}, Action = {1}\n",
                        info.Id,
                        Enum.GetName(typeof(CheckinWorkItemAction), info.CheckinAction));
                }
            }

            // Override details are written only when an override comment is present, and the
            // policy failures are listed after that comment.
            if (ev.PolicyOverrideInfo == null)
            {
                sb.AppendFormat("Policy Override Info:\t<null>\n");
            }
            else if (!String.IsNullOrEmpty(ev.PolicyOverrideInfo.Comment))
            {
                sb.AppendFormat("Policy Override Info:\n");
                sb.AppendFormat("  Comment:{0}\n", ev.PolicyOverrideInfo.Comment);
                foreach (PolicyFailureInfo info in ev.PolicyOverrideInfo.PolicyFailures)
                {
                    sb.AppendFormat(
                        "  PolicyName = \"{0}\" Message = \"{1}\"\n",
                        info.PolicyName,
                        info.Message);
                }
            }
            sb.AppendLine("--end--");

            // The dump is logged at Information level with event id 0.
            TeamFoundationApplicationCore.Log(sb.ToString(), 0, System.Diagnostics.EventLogEntryType.Information);
        }


        /// <summary>
        /// Logs exceptions to the TFS event log.
        /// </summary>
        private void DumpException(Exception ex)
        {
            TeamFoundationApplicationCore.LogException(
                "An exception was thrown by the event handler.",
                ex);
        }


        /// <summary>
        /// This fixed display name identifies the subscriber.
        /// </summary>
        public string Name
        {
            get { return "Require Associated Work Item Event Handler"; }
        }


        /// <summary>
        /// The highest priority asks the server to run this subscriber ahead of subscribers with
        /// lower priority.
        /// </summary>
        public SubscriberPriority Priority
        {
            get { return SubscriberPriority.Highest; }

        }
    }
}

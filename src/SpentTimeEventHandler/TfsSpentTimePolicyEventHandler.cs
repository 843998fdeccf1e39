using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.Git.Server;
using Microsoft.TeamFoundation.VersionControl.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TFS.VersionControl.TfsSpentTimePolicy
{
	public class TfsSpentTimePolicyEventHandler : ISubscriber
	{
		public const string POLICY_NAME = "Spent Time Policy Event Handler";

		/// <summary>
		/// Both types must be listed; a host that filters on this list, as TfsHost does, will not
		/// deliver the others.
		/// </summary>
		public Type[] SubscribedTypes()
		{
			return new Type[]
			{
				typeof(CheckinNotification),
				typeof(PushNotification)
			};
		}

		public EventNotificationStatus ProcessEvent(IVssRequestContext requestContext, NotificationType notificationType, object notificationEventArgs, out int statusCode, out string statusMessage, out ExceptionPropertyCollection properties)
		{
			statusCode = 0;
			properties = null;
			statusMessage = string.Empty;

			//wrap the complete method contents in a try-catch.
			//throwing an unhandled exception here will cause error in the event firing TFS pipeline
			//it will also show up as an event handler error in the event log to the admins
			try
			{
				//the server end of a TFVC checkin operation
				if(notificationType == NotificationType.Notification && notificationEventArgs is CheckinNotification)
				{
					// DecisionPoint is ignored for both types, so nothing is changed before the
					// action completes.
					var checkinNotification = notificationEventArgs as CheckinNotification;

					//quit if there is no comment, cannot possibly have any #work items or @spent time
					if(!string.IsNullOrEmpty(checkinNotification.Comment) && checkinNotification.NotificationInfo != null && checkinNotification.NotificationInfo.WorkItemInfo != null && checkinNotification.NotificationInfo.WorkItemInfo.Length > 0)
					{
						// This point is only reached with at least one associated work item, so
						// #ids in a check-in comment are never read here. A check-in with none
						// associated changes nothing.
						List<int> associatedWorkItems = new List<int>();

						foreach(var workItem in checkinNotification.NotificationInfo.WorkItemInfo)
						{
							associatedWorkItems.Add(workItem.Id);
						}

						SpentTimePolicyLogic logic = new SpentTimePolicyLogic();
						logic.ProcessRequest(requestContext, checkinNotification.Comment, associatedWorkItems);
					}
				}
				else if(notificationType == NotificationType.Notification && notificationEventArgs is PushNotification)
				{
					var pushNotification = notificationEventArgs as PushNotification;

					//the server end of a Git push operation
					using(TfsGitRepository repository = requestContext.GetService<TeamFoundationGitRepositoryService>().FindRepositoryById(requestContext, pushNotification.RepositoryId))
					{
						//grab all commits included in this push
						foreach(var includedCommit in pushNotification.IncludedCommits)
						{
							var commit = repository.LookupObject(requestContext, includedCommit) as TfsGitCommit;

							var comment = commit.GetComment(requestContext);

							// Each commit is handled on its own comment, so #ids of one commit
							// never get the @hours of another. An exception on one commit skips
							// the rest of the push, since the catch is outside the loop.
							SpentTimePolicyLogic logic = new SpentTimePolicyLogic();
							logic.ProcessRequest(requestContext, comment, null);
						}
					}
				}
			}
			catch(Exception e)
			{
				try
				{
					// A failure while logging is swallowed as well, so ProcessEvent always
					// returns.
					DumpException(e);
				}
				catch
				{
					// TFS seems to ignore exceptions from event handlers. Just make sure that further exceptions are ignored too.
				}
			}

			// Every path, including a caught exception, reaches this line, so this handler never
			// denies the action.
			return EventNotificationStatus.ActionPermitted;
		}

		private void DumpException(Exception ex)
		{
			TeamFoundationApplicationCore.LogException(
				String.Format("An exception was thrown by the event handler [{0}].", POLICY_NAME),
				ex);
		}

		private void LogInfo(string message, int eventID)
		{
			TeamFoundationApplicationCore.Log(
				message + Environment.NewLine + "Logged by: " + POLICY_NAME,
				eventID,
				EventLogEntryType.Information);
		}

		public string Name
		{
			get
			{
				return POLICY_NAME;
			}
		}

		public SubscriberPriority Priority
		{
			get
			{
				return SubscriberPriority.Low;
			}
		}
	}
}

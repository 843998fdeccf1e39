// Plays the TFS host, which these machines lack: it loads the two plug-ins and raises one check-in or
// push to them, over the stand-in in stubs/.
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.Git.Server;
using Microsoft.TeamFoundation.VersionControl.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Location.Server;
using TFS.VersionControl.RequireAssociatedWorkItem;
using TFS.VersionControl.TfsSpentTimePolicy;

namespace TfsHost
{
    /// <summary>
    /// Seeds three work items, builds one notification from the arguments, and offers it to both
    /// plug-ins. It prints CompletedWork before and after, so any edit a plug-in saved to the store
    /// shows up. Returns 1 on bad usage and 0 otherwise.
    /// </summary>
    class Program
    {
        const string CompletedWork = "Microsoft.VSTS.Scheduling.CompletedWork";

        static int Main(string[] args)
        {
            // Only the first argument picks the mode. Any other first word, or no arguments at
            // all, prints usage and exits with 1.
            if (args.Length == 0 || (args[0] != "checkin" && args[0] != "push"))
            {
                Console.WriteLine("usage: TfsHost checkin \"<comment>\" [<work item id> | <note>=<value> | <server path>]... | push \"<commit message>\"...");
                return 1;
            }

            // TFS_COLLECTION_URL overrides the default. The same Uri registers the store and is
            // given to the location service, so a collection built from the URL that service
            // reports reaches this store.
            Uri collectionUrl = new Uri(Environment.GetEnvironmentVariable("TFS_COLLECTION_URL") ?? "http://localhost:8080/tfs/DefaultCollection");
            WorkItemStore store = new WorkItemStore(collectionUrl);
            // Task items carry CompletedWork. Item 13 keeps it null and item 14 gets 5.5. Item 15
            // is a Bug whose type has only System.Title, so it has no CompletedWork field at all.
            WorkItemType task = new WorkItemType("Task", CompletedWork);
            new WorkItem(store, 13, task).Save(SaveFlags.MergeAll);
            WorkItem workItem = new WorkItem(store, 14, task);
            // The value must be set before Save, because the store keeps a copy taken at Save
            // time. Edits made to this object afterwards would not reach it.
            workItem.Fields[CompletedWork].Value = 5.5;
            workItem.Save(SaveFlags.MergeAll);
            new WorkItem(store, 15, new WorkItemType("Bug", "System.Title")).Save(SaveFlags.MergeAll);
            PrintWorkItems(store, "Before");

            // One Git service is shared. Push creates its repository here, and the request context
            // hands the same instance to the plug-ins, so they can find that repository by its id.
            TeamFoundationGitRepositoryService gitService = new TeamFoundationGitRepositoryService();
            IVssRequestContext requestContext = new VssRequestContext(new LocationService(collectionUrl), gitService);
            // The cast to object lets the conditional expression join the two unrelated
            // notification types.
            object notification = args[0] == "checkin" ? (object)Checkin(args) : Push(gitService, args);

            ISubscriber[] subscribers = { new TfsRequireAssociatedWorkItemEventHandler(), new TfsSpentTimePolicyEventHandler() };
            // Every subscriber gets the DecisionPoint pass before any subscriber gets the
            // Notification pass. Within a pass, they run in array order.
            foreach (NotificationType notificationType in new[] { NotificationType.DecisionPoint, NotificationType.Notification })
            {
                foreach (ISubscriber subscriber in subscribers)
                {
                    // A subscriber is skipped when its SubscribedTypes lacks the notification's
                    // exact runtime type, since IndexOf matches types by equality and not by
                    // inheritance.
                    if (Array.IndexOf(subscriber.SubscribedTypes(), notification.GetType()) < 0)
                    {
                        continue;
                    }
                    // The signature requires these out values, but only the returned status is
                    // printed.
                    int statusCode;
                    string statusMessage;
                    ExceptionPropertyCollection properties;
                    EventNotificationStatus status = subscriber.ProcessEvent(requestContext, notificationType, notification, out statusCode, out statusMessage, out properties);
                    Console.WriteLine("{0} -> {1}: {2}", notificationType, subscriber.Name, status);
                }
            }

            PrintWorkItems(store, "After");
            return 0;
        }

        /// <summary>
        /// Arguments from the third on are sorted by shape: an integer is an associated work item,
        /// text containing '=' is a note split at its first '=', and anything else is a server
        /// path. For example, checkin "Fix" 13 Reviewer=a=b $/P/x.cs gives work item 13, note
        /// Reviewer with value a=b, and item $/P/x.cs.
        /// </summary>
        static CheckinNotification Checkin(string[] args)
        {
            List<string> items = new List<string>();
            List<CheckinNoteFieldValue> notes = new List<CheckinNoteFieldValue>();
            List<CheckinNotificationWorkItemInfo> workItems = new List<CheckinNotificationWorkItemInfo>();
            for (int i = 2; i < args.Length; i++)
            {
                int id;
                string[] note = args[i].Split(new[] { '=' }, 2);
                // The integer test comes first, so "13" or "-1" counts as an id even though the
                // line above also split it.
                if (int.TryParse(args[i], out id))
                {
                    workItems.Add(new CheckinNotificationWorkItemInfo { Id = id, CheckinAction = CheckinWorkItemAction.Associate });
                }
                else if (note.Length == 2)
                {
                    notes.Add(new CheckinNoteFieldValue { Name = note[0], Value = note[1] });
                }
                else
                {
                    items.Add(args[i]);
                }
            }

            // The local user name stands as both changeset owner and workspace owner. The
            // changeset number is fixed at 1, and the comment is empty when only the mode is
            // given.
            TeamFoundationIdentity user = new TeamFoundationIdentity { DisplayName = Environment.UserName };
            return new CheckinNotification
            {
                Changeset = 1,
                ChangesetOwner = user,
                Comment = args.Length > 1 ? args[1] : string.Empty,
                CheckinType = CheckinType.Workspace,
                ComputerName = Environment.MachineName,
                WorkspaceName = Environment.MachineName,
                WorkspaceOwner = user,
                HasAllItems = true,
                SubmittedItems = items,
                CheckinNote = new CheckinNote { Values = notes.ToArray() },
                NotificationInfo = new CheckinNotificationInfo { WorkItemInfo = workItems.ToArray() }
            };
        }

        /// <summary>
        /// Makes a fresh repository in the shared service and commits each argument after the mode
        /// in order, each commit on top of the one before. It collects the returned ids, so with no
        /// messages the push has no commits.
        /// </summary>
        static PushNotification Push(TeamFoundationGitRepositoryService gitService, string[] args)
        {
            TfsGitRepository repository = gitService.CreateRepository();
            PushNotification push = new PushNotification { RepositoryId = repository.Id, IncludedCommits = new List<string>() };
            for (int i = 1; i < args.Length; i++)
            {
                push.IncludedCommits.Add(repository.Commit(args[i]));
            }
            return push;
        }

        /// <summary>
        /// Reads each item back through the store, so the output shows what was saved and not any
        /// unsaved edit. GetWorkItem throws for ids that were never saved, so Main must seed 13 to
        /// 15 before calling this.
        /// </summary>
        static void PrintWorkItems(WorkItemStore store, string when)
        {
            foreach (int id in new[] { 13, 14, 15 })
            {
                WorkItem workItem = store.GetWorkItem(id);
                // A null value prints "(empty)". The Bug, whose type lacks the field, prints "(no
                // such field)" instead of throwing on the lookup.
                Console.WriteLine("{0}: work item {1} ({2}) CompletedWork = {3}", when, id, workItem.Type.Name,
                    workItem.Fields.Contains(CompletedWork) ? workItem.Fields[CompletedWork].Value ?? "(empty)" : "(no such field)");
            }
        }
    }
}

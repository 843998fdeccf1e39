/*
 * Drives the two check-in handlers through ISubscriber.ProcessEvent against in-memory stores and
 * asserts on the returned status, the saved CompletedWork values and the text logged to the
 * console. Before each test, StartHost seeds work items 13 (Task, empty), 14 (Task, 5.5) and 15
 * (Bug without the field), builds a request context holding the location and Git services, and
 * sends Console output to a StringWriter. StopHost puts the console back afterwards. Tests build
 * notifications with Checkin or Push, pass them to Raise, and read results back through
 * CompletedWorkOf or the log text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.Git.Server;
using Microsoft.TeamFoundation.VersionControl.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Location.Server;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using TFS.VersionControl.RequireAssociatedWorkItem;
using TFS.VersionControl.TfsSpentTimePolicy;

namespace TfsSpentTimePolicy.Tests
{
    /// <summary>
    /// Calls each handler's ProcessEvent as TFS does, over the stand-in in stubs/.
    /// </summary>
    [TestClass]
    public class EventHandlerTests
    {
        private const string CompletedWork = "Microsoft.VSTS.Scheduling.CompletedWork";

        private WorkItemStore store;
        private TeamFoundationGitRepositoryService gitService;
        private IVssRequestContext requestContext;
        /// <summary>
        /// Collects what the handlers log, because the event log used here writes to Console. The
        /// assertions match substrings of this text.
        /// </summary>
        private StringWriter log;
        /// <summary>
        /// Kept so StopHost can restore the console. Without it, later output would keep going into
        /// this test's log.
        /// </summary>
        private TextWriter originalOut;

        [TestInitialize]
        public void StartHost()
        {
            Uri collectionUrl = new Uri("http://localhost:8080/tfs/TestCollection");
            // Each test builds a new store for the same URL, which replaces the previous test's
            // store in the collection registry. Every test therefore starts from freshly seeded
            // values.
            store = new WorkItemStore(collectionUrl);
            WorkItemType task = new WorkItemType("Task", CompletedWork);
            new WorkItem(store, 13, task).Save(SaveFlags.MergeAll);
            WorkItem workItem = new WorkItem(store, 14, task);
            workItem.Fields[CompletedWork].Value = 5.5;
            workItem.Save(SaveFlags.MergeAll);
            // The Bug type gets no field names, so item 15 has no CompletedWork.
            new WorkItem(store, 15, new WorkItemType("Bug")).Save(SaveFlags.MergeAll);

            gitService = new TeamFoundationGitRepositoryService();
            requestContext = new VssRequestContext(new LocationService(collectionUrl), gitService);
            originalOut = Console.Out;
            log = new StringWriter();
            Console.SetOut(log);
        }

        [TestCleanup]
        public void StopHost()
        {
            Console.SetOut(originalOut);
        }

        /// <summary>
        /// Drops the out status code, message and properties and returns only the status, which is
        /// all the tests check.
        /// </summary>
        private EventNotificationStatus Raise(ISubscriber handler, NotificationType notificationType, object notification)
        {
            int statusCode;
            string statusMessage;
            ExceptionPropertyCollection properties;
            return handler.ProcessEvent(requestContext, notificationType, notification, out statusCode, out statusMessage, out properties);
        }

        /// <summary>
        /// Builds changeset 42 by Ann with one submitted item and the note Reviewer=Bob,
        /// associating each given id in order. With no ids, WorkItemInfo is an empty array rather
        /// than null.
        /// </summary>
        private static CheckinNotification Checkin(string comment, params int[] workItemIds)
        {
            CheckinNotificationWorkItemInfo[] workItems = new CheckinNotificationWorkItemInfo[workItemIds.Length];
            for (int i = 0; i < workItemIds.Length; i++)
            {
                workItems[i] = new CheckinNotificationWorkItemInfo { Id = workItemIds[i], CheckinAction = CheckinWorkItemAction.Associate };
            }
            TeamFoundationIdentity owner = new TeamFoundationIdentity { DisplayName = "Ann" };
            return new CheckinNotification
            {
                Changeset = 42,
                ChangesetOwner = owner,
                Comment = comment,
                WorkspaceOwner = owner,
                SubmittedItems = new List<string> { "$/Proj/Main/App.cs" },
                CheckinNote = new CheckinNote { Values = new[] { new CheckinNoteFieldValue { Name = "Reviewer", Value = "Bob" } } },
                NotificationInfo = new CheckinNotificationInfo { WorkItemInfo = workItems }
            };
        }

        /// <summary>
        /// Each call makes a new repository, so the commits of one push are chained only to each
        /// other. The push holds their ids in message order.
        /// </summary>
        private PushNotification Push(params string[] messages)
        {
            TfsGitRepository repository = gitService.CreateRepository();
            PushNotification push = new PushNotification { RepositoryId = repository.Id, IncludedCommits = new List<string>() };
            foreach (string message in messages)
            {
                push.IncludedCommits.Add(repository.Commit(message));
            }
            return push;
        }

        /// <summary>
        /// Reads through GetWorkItem, which returns a copy of the saved item, so only values a
        /// handler actually saved are seen. For item 15 the field lookup would throw
        /// KeyNotFoundException.
        /// </summary>
        private object CompletedWorkOf(int id)
        {
            return store.GetWorkItem(id).Fields[CompletedWork].Value;
        }

        #region Require Associated Work Item: check-in dump

        [TestMethod]
        public void RequireAssociatedWorkItem_DecisionPoint_DumpsCheckin()
        {
            // Arrange
            var checkin = Checkin("Fixed #13", 13, 14);
            // An override gives the dump's policy section something to print.
            checkin.PolicyOverrideInfo = new PolicyOverrideInfo
            {
                Comment = "Urgent fix",
                PolicyFailures = new[] { new PolicyFailureInfo { PolicyName = "Builds", Message = "Build failed" } }
            };

            // Act
            var status = Raise(new TfsRequireAssociatedWorkItemEventHandler(), NotificationType.DecisionPoint, checkin);

            // Assert
            Assert.AreEqual(EventNotificationStatus.ActionPermitted, status);
            // The bracketed prefix is the log entry's type and event id, here Information and 0.
            StringAssert.Contains(log.ToString(), "[Information 0] CheckinNotification received.");
            StringAssert.Contains(log.ToString(), "Changeset:\t\t42\nOwner:\t\t\tAnn\nComment:\t\tFixed #13\n");
            StringAssert.Contains(log.ToString(), "  Item: $/Proj/Main/App.cs\n");
            StringAssert.Contains(log.ToString(), "  Name = \"Reviewer\" Value = \"Bob\"\n");
            // The associations are expected in the order they were passed to Checkin.
            StringAssert.Contains(log.ToString(), "  Associated Work Item: ID = 13, Action = Associate\n  Associated Work Item: ID = 14, Action = Associate\n");
            StringAssert.Contains(log.ToString(), "  Comment:Urgent fix\n  PolicyName = \"Builds\" Message = \"Build failed\"\n");
        }

        [TestMethod]
        public void RequireAssociatedWorkItem_Notification_LogsNothing()
        {
            // Act
            var status = Raise(new TfsRequireAssociatedWorkItemEventHandler(), NotificationType.Notification, Checkin("Fixed #13", 13));

            // Assert
            Assert.AreEqual(EventNotificationStatus.ActionPermitted, status);
            // An empty log shows that the handler writes nothing at all on the Notification pass.
            Assert.AreEqual(string.Empty, log.ToString());
        }

        #endregion

        #region Spent Time: check-in and push

        [TestMethod]
        public void SpentTime_Checkin_AddsHoursToAssociatedWorkItems()
        {
            // Act
            var status = Raise(new TfsSpentTimePolicyEventHandler(), NotificationType.Notification, Checkin("Fixed @2", 13, 14, 15));

            // Assert
            Assert.AreEqual(EventNotificationStatus.ActionPermitted, status);
            // "@2" adds 2 hours to each associated item: 13 goes from empty to 2, and 14 goes from
            // 5.5 to 7.5.
            Assert.AreEqual(2, CompletedWorkOf(13));
            Assert.AreEqual(7.5, CompletedWorkOf(14));
            // Item 15 has no CompletedWork, so it produces event 2012 instead of a value. The
            // check-in is still permitted.
            StringAssert.Contains(log.ToString(), "[Information 2012] A comment contained spent time information, but the Work Item Type \"Bug\"");
        }

        [TestMethod]
        public void SpentTime_GitPush_AddsHoursOfEachCommit()
        {
            // Act
            var status = Raise(new TfsSpentTimePolicyEventHandler(), NotificationType.Notification, Push("Work on #13 @3", "#14 @1"));

            // Assert
            Assert.AreEqual(EventNotificationStatus.ActionPermitted, status);
            // Hours follow each commit's own message: "#13 @3" puts 3 on the empty item 13, and
            // "#14 @1" takes item 14 from 5.5 to 6.5.
            Assert.AreEqual(3, CompletedWorkOf(13));
            Assert.AreEqual(6.5, CompletedWorkOf(14));
        }

        #endregion

        #region Error path: logged, never thrown to the host

        [TestMethod]
        public void Exceptions_AreLoggedAndTheActionIsPermitted()
        {
            // Arrange
            var checkinWithoutOwner = Checkin("Fixed #13");
            // A null owner makes the dump throw NullReferenceException, which the handler must log
            // while still permitting the action.
            checkinWithoutOwner.ChangesetOwner = null;

            // Act
            var dumpStatus = Raise(new TfsRequireAssociatedWorkItemEventHandler(), NotificationType.DecisionPoint, checkinWithoutOwner);
            // Work item 99 was never saved, so GetWorkItem throws ArgumentException("Work item 99
            // does not exist.").
            var checkinStatus = Raise(new TfsSpentTimePolicyEventHandler(), NotificationType.Notification, Checkin("Fixed @2", 99));
            // Push builds without error for an empty message, so the ArgumentNullException
            // expected below is raised during the handler's run.
            var pushStatus = Raise(new TfsSpentTimePolicyEventHandler(), NotificationType.Notification, Push(""));

            // Assert
            Assert.AreEqual(EventNotificationStatus.ActionPermitted, dumpStatus);
            Assert.AreEqual(EventNotificationStatus.ActionPermitted, checkinStatus);
            Assert.AreEqual(EventNotificationStatus.ActionPermitted, pushStatus);
            // The dump handler's error line carries no bracketed handler name, unlike the spent
            // time handler's. This lets each assertion tell the two sources apart.
            StringAssert.Contains(log.ToString(), "[Error 0] An exception was thrown by the event handler.\nSystem.NullReferenceException");
            StringAssert.Contains(log.ToString(), "[Error 0] An exception was thrown by the event handler [Spent Time Policy Event Handler].\nSystem.ArgumentException: Work item 99 does not exist.");
            StringAssert.Contains(log.ToString(), "[Error 0] An exception was thrown by the event handler [Spent Time Policy Event Handler].\nSystem.ArgumentNullException");
        }

        #endregion
    }
}

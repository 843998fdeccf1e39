// Stand-in for TFS's version control server, which these machines lack: the check-in notification
// that the host fills in and hands to each subscriber.
using System.Collections.Generic;
using Microsoft.TeamFoundation.Framework.Server;

namespace Microsoft.TeamFoundation.VersionControl.Server
{
    public enum CheckinType { Workspace }

    /// <summary>
    /// This stub has only Associate, unlike TFS, whose check-in work item actions also include
    /// resolving the work item.
    /// </summary>
    public enum CheckinWorkItemAction { Associate }

    public class TeamFoundationIdentity
    {
        public string DisplayName { get; set; }
    }

    public class CheckinNoteFieldValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CheckinNote
    {
        public CheckinNoteFieldValue[] Values { get; set; }
    }

    public class CheckinNotificationWorkItemInfo
    {
        public int Id { get; set; }
        public CheckinWorkItemAction CheckinAction { get; set; }
    }

    public class CheckinNotificationInfo
    {
        public CheckinNotificationWorkItemInfo[] WorkItemInfo { get; set; }
    }

    public class PolicyFailureInfo
    {
        public string PolicyName { get; set; }
        public string Message { get; set; }
    }

    public class PolicyOverrideInfo
    {
        public string Comment { get; set; }
        public PolicyFailureInfo[] PolicyFailures { get; set; }
    }

    public class CheckinNotification
    {
        public int Changeset { get; set; }
        public TeamFoundationIdentity ChangesetOwner { get; set; }
        public string Comment { get; set; }
        public CheckinType CheckinType { get; set; }
        public string ComputerName { get; set; }
        public string WorkspaceName { get; set; }
        public TeamFoundationIdentity WorkspaceOwner { get; set; }
        public bool HasAllItems { get; set; }
        public List<string> SubmittedItems { get; set; }
        public CheckinNote CheckinNote { get; set; }
        public CheckinNotificationInfo NotificationInfo { get; set; }
        public PolicyOverrideInfo PolicyOverrideInfo { get; set; }

        /// <summary>The server paths of the items that this check-in submits.</summary>
        public IEnumerable<string> GetSubmittedItems(IVssRequestContext requestContext)
        {
            return SubmittedItems;
        }
    }
}

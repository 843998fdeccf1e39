using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Location.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace TFS.VersionControl.TfsSpentTimePolicy
{
	/// <summary>
	/// Finds the work items and hours in a comment and adds the hours to each item's CompletedWork.
	/// </summary>
	class SpentTimePolicyLogic
	{
		public void ProcessRequest(IVssRequestContext requestContext, string comment, List<int> associatedWorkItems)
		{
			// Ids that are given take precedence; the comment's #ids are parsed only when the list
			// is null or empty.
			List<int> workItems = associatedWorkItems;

			//if there were no associated work items explicitly given, parse them from the comment field
			if(associatedWorkItems == null || associatedWorkItems.Count == 0)
			{
				// An empty comment with no ids given throws ArgumentNullException to the caller. A
				// push commit with an empty message takes this path.
				workItems = GetWorkItemsFromString(comment);

				//if we couldn't get them from the string either, be done
				if(workItems == null || workItems.Count == 0)
				{
					return;
				}
			}

			int hoursSpent;

			//check the checkin comment for text describing the time spent
			if(TryGetHoursFromString(comment, out hoursSpent))
			{
				//update each associated work item
				foreach(int workItemID in workItems)
				{
					UpdateWorkItem(requestContext, workItemID, hoursSpent);
				}
			}
		}

		/// <summary>
		/// Returns a list of integers representing the id of each #mentioned work item
		/// </summary>
		/// <param name="comment"></param>
		/// <returns></returns>
		public List<int> GetWorkItemsFromString(string comment)
		{
			if(string.IsNullOrEmpty(comment))
			{
				throw new ArgumentNullException("comment");
			}

			// Duplicates are kept: "#13 #13 @2" adds 2 to item 13 twice, for 4 in all.
			Regex workItemRegex = new Regex(@"#[0-9]+");

			var matches = workItemRegex.Matches(comment);

			if(matches.Count > 0)
			{
				List<int> workItems = new List<int>(matches.Count);

				foreach(Match match in matches)
				{
					// Digits beyond the int range throw OverflowException here.
					workItems.Add(Convert.ToInt32(match.Groups[0].Value.Substring(1)));
				}

				return workItems;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Tries to get the number of hours from the string, returns true if time spent information was found
		/// </summary>
		/// <param name="comment"></param>
		/// <param name="hours"></param>
		/// <returns></returns>	
		public bool TryGetHoursFromString(string comment, out int hours)
		{
			if(string.IsNullOrEmpty(comment))
			{
				throw new ArgumentNullException("comment");
			}

			// Every @ followed by digits counts, even inside a word: "fixed@2" adds 2.
			Regex hoursRegex = new Regex(@"@[0-9]+");

			var matches = hoursRegex.Matches(comment);

			if(matches.Count > 0)
			{
				hours = 0;

				foreach(Match match in matches)
				{
					// All matches are summed: "@2 then @3" gives 5.
					hours = hours + Convert.ToInt32(match.Groups[0].Value.Substring(1));
				}

				return true;
			}
			else
			{
				// The -1 is only a filler value; callers must check the returned bool.
				hours = -1;
				return false;
			}
		}

		/// <summary>
		/// Update the provided work item with the time spent information supplied
		/// </summary>
		/// <param name="requestContext"></param>
		/// <param name="workItemID"></param>
		/// <param name="spentTimeToAdd"></param>
		public void UpdateWorkItem(IVssRequestContext requestContext, int workItemID, int spentTimeToAdd)
		{
			if(workItemID <= 0)
			{
				throw new ArgumentNullException("workItemID");
			}

			ILocationService service = requestContext.GetService<ILocationService>();
			// The store is reached through the collection URL that the location service reports
			// for this request.
			TfsTeamProjectCollection tfsProject = new TfsTeamProjectCollection(service.GetSelfReferenceUri(requestContext, service.GetServerAccessMapping(requestContext)));
			WorkItemStore store = tfsProject.GetService<WorkItemStore>();
			WorkItem workItem = store.GetWorkItem(workItemID);

			if(workItem.Fields.Contains("Microsoft.VSTS.Scheduling.CompletedWork"))
			{
				//if it already has completed time, add to it
				if(workItem.Fields["Microsoft.VSTS.Scheduling.CompletedWork"].Value != null)
				{
					// An existing 5.5 plus 2 gives 7.5 as a double, while an empty field receives
					// the int itself, so the stored type depends on the earlier value.
					double timeSpentAlready = Convert.ToDouble(workItem.Fields["Microsoft.VSTS.Scheduling.CompletedWork"].Value);
					workItem.Fields["Microsoft.VSTS.Scheduling.CompletedWork"].Value = timeSpentAlready + spentTimeToAdd;
				}
				else
				{
					//otherwise, set it, we have nothing to add to
					workItem.Fields["Microsoft.VSTS.Scheduling.CompletedWork"].Value = spentTimeToAdd;
				}

				// Only a type with the field is saved; any other type gets log event 2012 and
				// stays unchanged.
				workItem.Save(SaveFlags.MergeAll);
			}
			else
			{
				LogInfo(
					string.Format("A comment contained spent time information, but the Work Item Type \"{0}\" does not have a CompletedWork field.", workItem.Type.Name),
					2012
				);
			}
		}

		private void LogInfo(string message, int eventID)
		{
			TeamFoundationApplicationCore.Log(message, eventID, EventLogEntryType.Information);
		}
	}
}

// Stand-in for TFS's client object model, which these machines lack: a collection reaches the work
// item store kept in memory for its URL, and a work item's edits reach that store only through Save.
using System;
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.Client
{
    using Microsoft.TeamFoundation.WorkItemTracking.Client;

    public class TfsTeamProjectCollection
    {
        internal static readonly Dictionary<Uri, WorkItemStore> Stores = new Dictionary<Uri, WorkItemStore>();
        private readonly Uri uri;

        public TfsTeamProjectCollection(Uri uri)
        {
            this.uri = uri;
        }

        public T GetService<T>()
        {
            WorkItemStore store;
            if (!Stores.TryGetValue(uri, out store))
            {
                throw new InvalidOperationException("Unable to connect to the collection " + uri + ".");
            }
            return (T)(object)store;
        }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    using Microsoft.TeamFoundation.Client;

    public enum SaveFlags { MergeAll }

    public class WorkItemStore
    {
        private readonly Dictionary<int, WorkItem> saved = new Dictionary<int, WorkItem>();

        /// <summary>Creates the store of the collection at this URL, in place of any earlier one.</summary>
        public WorkItemStore(Uri collectionUrl)
        {
            TfsTeamProjectCollection.Stores[collectionUrl] = this;
        }

        public WorkItem GetWorkItem(int id)
        {
            WorkItem workItem;
            if (!saved.TryGetValue(id, out workItem))
            {
                // A missing id throws ArgumentException in this stub, where TFS's store throws
                // DeniedOrNotExistException.
                throw new ArgumentException("Work item " + id + " does not exist.");
            }
            return workItem.Copy();
        }

        internal void Save(WorkItem workItem)
        {
            saved[workItem.Id] = workItem.Copy();
        }
    }

    public class WorkItemType
    {
        public WorkItemType(string name, params string[] fieldNames)
        {
            Name = name;
            FieldNames = fieldNames;
        }

        public string Name { get; private set; }
        public string[] FieldNames { get; private set; }
    }

    public class Field
    {
        public object Value { get; set; }
    }

    public class FieldCollection : Dictionary<string, Field>
    {
        public bool Contains(string name)
        {
            return ContainsKey(name);
        }
    }

    public class WorkItem
    {
        private readonly WorkItemStore store;

        /// <summary>A new work item of this type, in the store once it is saved.</summary>
        public WorkItem(WorkItemStore store, int id, WorkItemType type)
        {
            this.store = store;
            Id = id;
            Type = type;
            Fields = new FieldCollection();
            foreach (string name in type.FieldNames)
            {
                Fields.Add(name, new Field());
            }
        }

        public int Id { get; private set; }
        public WorkItemType Type { get; private set; }
        public FieldCollection Fields { get; private set; }

        public void Save(SaveFlags flags)
        {
            // The flags are ignored and no field is validated, unlike TFS, whose Save throws when
            // the work item is not valid.
            store.Save(this);
        }

        internal WorkItem Copy()
        {
            WorkItem copy = new WorkItem(store, Id, Type);
            foreach (KeyValuePair<string, Field> field in Fields)
            {
                copy.Fields[field.Key].Value = field.Value.Value;
            }
            return copy;
        }
    }
}

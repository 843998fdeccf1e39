// Stand-in for TFS's Git server, which these machines lack: repositories kept in memory, whose
// commits are found by an id computed from their content, and the push notification.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.TeamFoundation.Framework.Server;

namespace Microsoft.TeamFoundation.Git.Server
{
    public class PushNotification
    {
        public Guid RepositoryId { get; set; }
        public List<string> IncludedCommits { get; set; }
    }

    public class TeamFoundationGitRepositoryService
    {
        private readonly Dictionary<Guid, TfsGitRepository> repositories = new Dictionary<Guid, TfsGitRepository>();

        public TfsGitRepository CreateRepository()
        {
            TfsGitRepository repository = new TfsGitRepository(Guid.NewGuid());
            repositories.Add(repository.Id, repository);
            return repository;
        }

        public TfsGitRepository FindRepositoryById(IVssRequestContext requestContext, Guid repositoryId)
        {
            TfsGitRepository repository;
            if (!repositories.TryGetValue(repositoryId, out repository))
            {
                throw new ArgumentException("No Git repository has the id " + repositoryId + ".");
            }
            return repository;
        }
    }

    public class TfsGitRepository : IDisposable
    {
        private readonly Dictionary<string, TfsGitCommit> objects = new Dictionary<string, TfsGitCommit>();
        private string head = string.Empty;

        public TfsGitRepository(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }

        /// <summary>Commits the message on top of the last commit and returns the new commit's id.</summary>
        public string Commit(string message)
        {
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes("parent " + head + "\n\n" + message));
            head = Convert.ToHexString(hash).ToLowerInvariant();
            objects[head] = new TfsGitCommit(message);
            return head;
        }

        public object LookupObject(IVssRequestContext requestContext, string objectId)
        {
            return objects[objectId];
        }

        /// <summary>The repository lives in memory and holds nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    public class TfsGitCommit
    {
        private readonly string message;

        public TfsGitCommit(string message)
        {
            this.message = message;
        }

        public string GetComment(IVssRequestContext requestContext)
        {
            return message;
        }
    }
}

// Stand-in for TFS's location service, which these machines lack: it reports the collection URL
// that the host gives it.
using System;
using Microsoft.TeamFoundation.Framework.Server;

namespace Microsoft.VisualStudio.Services.Location.Server
{
    public class AccessMapping
    {
        public string AccessPoint { get; set; }
    }

    public interface ILocationService
    {
        AccessMapping GetServerAccessMapping(IVssRequestContext requestContext);
        Uri GetSelfReferenceUri(IVssRequestContext requestContext, AccessMapping accessMapping);
    }

    public class LocationService : ILocationService
    {
        private readonly Uri collectionUrl;

        public LocationService(Uri collectionUrl)
        {
            this.collectionUrl = collectionUrl;
        }

        public AccessMapping GetServerAccessMapping(IVssRequestContext requestContext)
        {
            return new AccessMapping { AccessPoint = collectionUrl.AbsoluteUri };
        }

        public Uri GetSelfReferenceUri(IVssRequestContext requestContext, AccessMapping accessMapping)
        {
            return new Uri(accessMapping.AccessPoint);
        }
    }
}

// Stand-in for the Microsoft.Graph 4.x client: the collection pages returned by the group and group member requests.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    public interface IGraphServiceGroupsCollectionPage : IList<Group>
    {
    }

    public interface IGroupMembersCollectionWithReferencesPage : IList<DirectoryObject>
    {
        /// <summary>
        /// The request for the next page ("@odata.nextLink"), null on the last page.
        /// </summary>
        GroupMembersCollectionWithReferencesRequest NextPageRequest { get; }
    }

    public class GraphServiceGroupsCollectionPage : List<Group>, IGraphServiceGroupsCollectionPage
    {
        public GraphServiceGroupsCollectionPage(IEnumerable<Group> groups)
            : base(groups)
        {
        }
    }

    public class GroupMembersCollectionWithReferencesPage : List<DirectoryObject>, IGroupMembersCollectionWithReferencesPage
    {
        public GroupMembersCollectionWithReferencesPage(IEnumerable<DirectoryObject> members, GroupMembersCollectionWithReferencesRequest nextPageRequest)
            : base(members)
        {
            NextPageRequest = nextPageRequest;
        }

        public GroupMembersCollectionWithReferencesRequest NextPageRequest { get; private set; }
    }
}

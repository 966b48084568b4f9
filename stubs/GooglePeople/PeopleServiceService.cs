/*
 * Stand-in for the Google People API client (NuGet Google.Apis.PeopleService.v1, which is not
 * served here): PeopleServiceService with the People and ContactGroups requests that
 * GoogleContactsService makes. Instead of calling people.googleapis.com, each request works on the
 * local ContactStore: a created contact gets a new resource name and etag; an update must carry
 * the stored etag (else 412), changes only the fields of its mask and gets a new etag; a photo is
 * saved as a file; groups are created once per name (else 409) and their members are kept in each
 * person's memberships; listings page through offset tokens. An unknown resource name gives 404.
 * Errors are GoogleApiException with the HTTP status, as the real client throws them.
 */
using System.Net;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Services;

namespace Google.Apis.PeopleService.v1;

/// <summary>The People API service; the initializer's credential is kept but no request goes out.</summary>
public class PeopleServiceService : BaseClientService
{
    public PeopleServiceService(Initializer initializer) : base(initializer)
    {
        var store = ContactStore.FromEnvironment();
        People = new PeopleResource(store);
        ContactGroups = new ContactGroupsResource(store);
    }

    public override string Name => "people";
    public override string BaseUri => "https://people.googleapis.com/";
    public override string BasePath => "";
    public override IList<string> Features => [];

    public PeopleResource People { get; }
    public ContactGroupsResource ContactGroups { get; }

    /// <summary>OAuth scopes of the People API.</summary>
    public class Scope
    {
        /// <summary>See, edit, download and delete your contacts.</summary>
        public const string Contacts = "https://www.googleapis.com/auth/contacts";
    }

    internal static GoogleApiException Error(HttpStatusCode status, string message) =>
        new("people", message) { HttpStatusCode = status };
}

/// <summary>A request; ExecuteAsync runs it against the store.</summary>
public abstract class PeopleServiceBaseServiceRequest<TResponse>
{
    private protected PeopleServiceBaseServiceRequest(ContactStore store) => Store = store;

    private protected ContactStore Store { get; }

    /// <summary>
    /// The request runs synchronously and hands back a finished task, and the token is checked only
    /// before the store is touched; the real client request sends HTTP and can be cancelled while
    /// it runs.
    /// </summary>
    public Task<TResponse> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<TResponse>(cancellationToken);
        try { return Task.FromResult(Execute()); }
        catch (Exception ex) { return Task.FromException<TResponse>(ex); }
    }

    private protected abstract TResponse Execute();
}

public class PeopleResource
{
    private readonly ContactStore _store;

    internal PeopleResource(ContactStore store)
    {
        _store = store;
        Connections = new ConnectionsResource(store);
    }

    public ConnectionsResource Connections { get; }

    public GetRequest Get(string resourceName) => new(_store, resourceName);
    public CreateContactRequest CreateContact(Person body) => new(_store, body);
    public UpdateContactRequest UpdateContact(Person body, string resourceName) => new(_store, body, resourceName);
    public UpdateContactPhotoRequest UpdateContactPhoto(Data.UpdateContactPhotoRequest body, string resourceName) =>
        new(_store, body, resourceName);

    /// <summary>A contact, or the user's own profile for "people/me" (the store's "me", else an empty profile).</summary>
    public class GetRequest : PeopleServiceBaseServiceRequest<Person>
    {
        internal GetRequest(ContactStore store, string resourceName) : base(store) => ResourceName = resourceName;

        public virtual string ResourceName { get; }
        public virtual string PersonFields { get; set; }

        /// <summary>
        /// With PersonFields empty, this stub returns every stored field, whereas the real API
        /// requires a person field mask. For people/me the real API gives the signed-in user's
        /// profile, while this stub gives the stored "me" or an empty Person.
        /// </summary>
        private protected override Person Execute() => Store.Use(file => ContactStore.Project(
            ResourceName == "people/me" ? file.Me ?? new Person { ResourceName = ResourceName } : file.Find(ResourceName),
            PersonFields), save: false);
    }

    public class CreateContactRequest : PeopleServiceBaseServiceRequest<Person>
    {
        private readonly Person _body;

        internal CreateContactRequest(ContactStore store, Person body) : base(store) => _body = body;

        private protected override Person Execute() => Store.Use(file =>
        {
            var person = ContactStore.Project(_body, null);
            person.ResourceName = "people/c" + Random.Shared.NextInt64(1_000_000_000_000_000_000, long.MaxValue);
            person.ETag = ContactStore.NewETag();
            file.People.Add(person);
            return person;
        }, save: true);
    }

    public class UpdateContactRequest : PeopleServiceBaseServiceRequest<Person>
    {
        private readonly Person _body;

        internal UpdateContactRequest(ContactStore store, Person body, string resourceName) : base(store)
        {
            _body = body;
            ResourceName = resourceName;
        }

        public virtual string ResourceName { get; }
        public virtual string UpdatePersonFields { get; set; }

        private protected override Person Execute() => Store.Use(file =>
        {
            var stored = file.Find(ResourceName);
            // The etag the caller read must still be the stored one; a contact changed since then is refused.
            if (_body.ETag != stored.ETag)
                throw PeopleServiceService.Error(HttpStatusCode.PreconditionFailed, "Request person.etag is different than the current person.etag.");
            // With UpdatePersonFields empty, the merge changes nothing, yet the contact still gets
            // a new etag below; the real API refuses an update that has no such mask.
            var updated = ContactStore.Merge(stored, _body, UpdatePersonFields);
            updated.ETag = ContactStore.NewETag();
            file.People[file.People.IndexOf(stored)] = updated;
            return updated;
        }, save: true);
    }

    public class UpdateContactPhotoRequest : PeopleServiceBaseServiceRequest<UpdateContactPhotoResponse>
    {
        private readonly Data.UpdateContactPhotoRequest _body;

        internal UpdateContactPhotoRequest(ContactStore store, Data.UpdateContactPhotoRequest body, string resourceName) : base(store)
        {
            _body = body;
            ResourceName = resourceName;
        }

        public virtual string ResourceName { get; }

        private protected override UpdateContactPhotoResponse Execute() => Store.Use(file =>
        {
            var person = file.Find(ResourceName);
            person.Photos = [new Photo { Url = Store.SavePhoto(ResourceName, Convert.FromBase64String(_body.PhotoBytes)) }];
            person.ETag = ContactStore.NewETag();
            return new UpdateContactPhotoResponse { Person = person };
        }, save: true);
    }

    public class ConnectionsResource
    {
        private readonly ContactStore _store;

        internal ConnectionsResource(ContactStore store) => _store = store;

        public ListRequest List(string resourceName) => new(_store, resourceName);

        /// <summary>The user's contacts in stored order, PageSize (default 100) at a time.</summary>
        public class ListRequest : PeopleServiceBaseServiceRequest<ListConnectionsResponse>
        {
            internal ListRequest(ContactStore store, string resourceName) : base(store) => ResourceName = resourceName;

            public virtual string ResourceName { get; }
            public virtual string PersonFields { get; set; }
            public virtual int? PageSize { get; set; }
            public virtual string PageToken { get; set; }

            /// <summary>
            /// ResourceName is never read here, so any name lists every stored contact; the real
            /// API lists connections only for people/me.
            /// </summary>
            private protected override ListConnectionsResponse Execute() => Store.Use(file =>
            {
                var (page, next) = Paging.Take(file.People, PageToken, PageSize ?? 100);
                return new ListConnectionsResponse
                {
                    Connections = page.Select(p => ContactStore.Project(p, PersonFields)).ToList(),
                    NextPageToken = next,
                };
            }, save: false);
        }
    }
}

public class ContactGroupsResource
{
    private readonly ContactStore _store;

    internal ContactGroupsResource(ContactStore store)
    {
        _store = store;
        Members = new MembersResource(store);
    }

    public MembersResource Members { get; }

    public ListRequest List() => new(_store);
    public CreateRequest Create(CreateContactGroupRequest body) => new(_store, body);

    /// <summary>The groups in stored order, PageSize (default 30) at a time.</summary>
    public class ListRequest : PeopleServiceBaseServiceRequest<ListContactGroupsResponse>
    {
        internal ListRequest(ContactStore store) : base(store) { }

        public virtual string GroupFields { get; set; }
        public virtual int? PageSize { get; set; }
        public virtual string PageToken { get; set; }

        private protected override ListContactGroupsResponse Execute() => Store.Use(file =>
        {
            var (page, next) = Paging.Take(file.ContactGroups, PageToken, PageSize ?? 30);
            return new ListContactGroupsResponse
            {
                ContactGroups = page.Select(g => ContactStore.Project(g, GroupFields)).ToList(),
                NextPageToken = next,
            };
        }, save: false);
    }

    public class CreateRequest : PeopleServiceBaseServiceRequest<ContactGroup>
    {
        private readonly CreateContactGroupRequest _body;

        internal CreateRequest(ContactStore store, CreateContactGroupRequest body) : base(store) => _body = body;

        private protected override ContactGroup Execute() => Store.Use(file =>
        {
            var name = _body.ContactGroup.Name;
            if (file.ContactGroups.Any(g => g.Name == name))
                throw PeopleServiceService.Error(HttpStatusCode.Conflict, "Contact group name already exists.");
            var group = new ContactGroup
            {
                ResourceName = "contactGroups/" + Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 6).ToLowerInvariant(),
                ETag = ContactStore.NewETag(),
                Name = name,
                GroupType = "USER_CONTACT_GROUP",
                MemberCount = 0,
            };
            file.ContactGroups.Add(group);
            return group;
        }, save: true);
    }

    public class MembersResource
    {
        private readonly ContactStore _store;

        internal MembersResource(ContactStore store) => _store = store;

        public ModifyRequest Modify(ModifyContactGroupMembersRequest body, string resourceName) => new(_store, body, resourceName);

        /// <summary>Adds the named contacts to the group; names with no contact come back as not found.</summary>
        public class ModifyRequest : PeopleServiceBaseServiceRequest<ModifyContactGroupMembersResponse>
        {
            private readonly ModifyContactGroupMembersRequest _body;

            internal ModifyRequest(ContactStore store, ModifyContactGroupMembersRequest body, string resourceName) : base(store)
            {
                _body = body;
                ResourceName = resourceName;
            }

            public virtual string ResourceName { get; }

            private protected override ModifyContactGroupMembersResponse Execute() => Store.Use(file =>
            {
                var group = file.ContactGroups.FirstOrDefault(g => g.ResourceName == ResourceName)
                    ?? throw PeopleServiceService.Error(HttpStatusCode.NotFound, $"Requested entity was not found: {ResourceName}");
                var notFound = new List<string>();
                foreach (var name in _body.ResourceNamesToAdd ?? [])
                {
                    var person = file.People.FirstOrDefault(p => p.ResourceName == name);
                    if (person is null) { notFound.Add(name); continue; }
                    if (IsMember(person)) continue;
                    (person.Memberships ??= []).Add(new Membership
                    {
                        ContactGroupMembership = new ContactGroupMembership { ContactGroupResourceName = ResourceName },
                    });
                    person.ETag = ContactStore.NewETag();
                }
                group.MemberCount = file.People.Count(IsMember);
                return new ModifyContactGroupMembersResponse { NotFoundResourceNames = notFound.Count > 0 ? notFound : null };
            }, save: true);

            private bool IsMember(Person person) =>
                person.Memberships?.Any(m => m.ContactGroupMembership?.ContactGroupResourceName == ResourceName) == true;
        }
    }
}

/// <summary>Page tokens are the offset of the page's first item.</summary>
internal static class Paging
{
    internal static (List<T> Page, string? Next) Take<T>(List<T> items, string? pageToken, int pageSize)
    {
        // A token that is not a number throws FormatException here, rather than the
        // GoogleApiException the real client raises for a bad page token.
        var start = string.IsNullOrEmpty(pageToken) ? 0 : int.Parse(pageToken);
        var end = start + pageSize;
        return (items.Skip(start).Take(pageSize).ToList(), end < items.Count ? end.ToString() : null);
    }
}

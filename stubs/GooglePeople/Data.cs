/*
 * Stand-in for the data classes of the Google People API client (Google.Apis.PeopleService.v1.Data):
 * only the classes and fields GoogleContactsService reads or sets, under the People API's JSON
 * names, which are also the names in the stand-in's store file.
 */
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data;

/// <summary>A contact, or the signed-in user's profile for "people/me".</summary>
public class Person
{
    [JsonProperty("resourceName")] public string ResourceName { get; set; }
    [JsonProperty("etag")] public string ETag { get; set; }
    [JsonProperty("metadata")] public PersonMetadata Metadata { get; set; }
    [JsonProperty("names")] public IList<Name> Names { get; set; }
    [JsonProperty("emailAddresses")] public IList<EmailAddress> EmailAddresses { get; set; }
    [JsonProperty("phoneNumbers")] public IList<PhoneNumber> PhoneNumbers { get; set; }
    [JsonProperty("organizations")] public IList<Organization> Organizations { get; set; }
    [JsonProperty("addresses")] public IList<Address> Addresses { get; set; }
    [JsonProperty("photos")] public IList<Photo> Photos { get; set; }
    [JsonProperty("memberships")] public IList<Membership> Memberships { get; set; }
}

public class PersonMetadata
{
    [JsonProperty("deleted")] public bool? Deleted { get; set; }
}

public class Name
{
    [JsonProperty("familyName")] public string FamilyName { get; set; }
    [JsonProperty("givenName")] public string GivenName { get; set; }
    [JsonProperty("phoneticFamilyName")] public string PhoneticFamilyName { get; set; }
    [JsonProperty("phoneticGivenName")] public string PhoneticGivenName { get; set; }
}

public class EmailAddress
{
    [JsonProperty("value")] public string Value { get; set; }
}

public class PhoneNumber
{
    [JsonProperty("value")] public string Value { get; set; }
}

public class Organization
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("title")] public string Title { get; set; }
}

public class Address
{
    [JsonProperty("formattedValue")] public string FormattedValue { get; set; }
}

/// <summary>Default__ is true for the generated monogram, absent for an uploaded photo.</summary>
public class Photo
{
    [JsonProperty("url")] public string Url { get; set; }
    [JsonProperty("default")] public bool? Default__ { get; set; }
}

/// <summary>One contact group the person belongs to.</summary>
public class Membership
{
    [JsonProperty("contactGroupMembership")] public ContactGroupMembership ContactGroupMembership { get; set; }
}

public class ContactGroupMembership
{
    [JsonProperty("contactGroupResourceName")] public string ContactGroupResourceName { get; set; }
}

/// <summary>A label; GroupType is USER_CONTACT_GROUP for the ones a user or client creates.</summary>
public class ContactGroup
{
    [JsonProperty("resourceName")] public string ResourceName { get; set; }
    [JsonProperty("etag")] public string ETag { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("groupType")] public string GroupType { get; set; }
    [JsonProperty("memberCount")] public int? MemberCount { get; set; }
}

public class CreateContactGroupRequest
{
    [JsonProperty("contactGroup")] public ContactGroup ContactGroup { get; set; }
}

public class ModifyContactGroupMembersRequest
{
    [JsonProperty("resourceNamesToAdd")] public IList<string> ResourceNamesToAdd { get; set; }
}

public class ModifyContactGroupMembersResponse
{
    [JsonProperty("notFoundResourceNames")] public IList<string> NotFoundResourceNames { get; set; }
}

/// <summary>PhotoBytes is the image as Base64.</summary>
public class UpdateContactPhotoRequest
{
    [JsonProperty("photoBytes")] public string PhotoBytes { get; set; }
}

public class UpdateContactPhotoResponse
{
    [JsonProperty("person")] public Person Person { get; set; }
}

public class ListConnectionsResponse
{
    [JsonProperty("connections")] public IList<Person> Connections { get; set; }
    [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
}

public class ListContactGroupsResponse
{
    [JsonProperty("contactGroups")] public IList<ContactGroup> ContactGroups { get; set; }
    [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
}

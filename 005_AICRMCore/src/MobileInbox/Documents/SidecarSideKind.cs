/*
 * Marks which card face an image holds; Front is zero and Back is one, two members matching
 * MaxSideCount.
 */
namespace AI_CRM.Core.MobileInbox.Documents
{
    public enum SidecarSideKind
    {
        Front = 0,
        Back,
    }
}

/*
 * CRUD operation kinds and the delegate used to report them.
 */
namespace bralatra.http.rest
{
    public enum CRUDEventType
    {
        CREATE,
        READ,
        UPDATE,
        DELETE
    }

    public delegate void CRUDEvent(CRUDObjectContainer sender, CRUDEventArgs args);
}

/*
 * Declares the callback signature invoked with a CIJob once it completes.
 */
namespace bralatra.build
{
    
    public delegate void CIJobCompleted(CIJob job);
    
}
